namespace Jasmine.Outlet.Core.DTOs
{
    /// <summary>
    /// Create-time fields for a new order. Covers Dine-In, Takeaway,
    /// Direct Delivery, Catering, Wastage, and Delivery Company. Delivery
    /// Address / Contact / Delivery Due Time are intentionally absent.
    /// </summary>
    public class CreateOrderMasterRequest
    {
        public long? Customer_ID { get; set; }
        /// <summary>
        /// Leaving Order_Kind unset gives a dine-in order.
        /// </summary>
        public long Order_Kind { get; set; } = OrderKinds.DineIn;
        /// <summary>
        /// Origin is an int, unlike the long order kind, and defaults to 2.
        /// </summary>
        public int Order_Origin { get; set; } = 2; // INT
        public long? Restaurant_ID { get; set; }
        public long? Outlet_ID { get; set; }
        public string? DT_ID { get; set; }
        public string Waiter_Name { get; set; } = string.Empty;
        /// <summary>
        /// Covers defaults to one guest.
        /// </summary>
        public int Order_Covers { get; set; } = 1;
        public string? Order_Upper_Line { get; set; }
        public string? Order_Downer_Line { get; set; }
        public string? Master_Remarks { get; set; }
    }

    /// <summary>
    /// Adds the initial item list to the create-time fields, so one request creates the order and
    /// its lines.
    /// </summary>
    public class CreateOrderWithDetailsRequest : CreateOrderMasterRequest
    {
        /// <summary>
        /// Items start as an empty list, never null, so an omitted list deserializes as no items.
        /// </summary>
        public List<OrderItemDto> Items { get; set; } = new List<OrderItemDto>();
        
        /// <summary>
        /// If true, the items are to be sent to the kitchen after creation.
        /// </summary>
        public bool SendToKitchen { get; set; } = true;
    }

    /// <summary>
    /// Adds items to an existing order; it carries no order kind, which comes from the order
    /// already created.
    /// </summary>
    public class AddOrderDetailsRequest
    {
        /// <summary>
        /// The Master_ID of the order to add to.
        /// </summary>
        public long Master_ID { get; set; }
        public string User_Name { get; set; } = string.Empty;
        public List<OrderItemDto> Items { get; set; } = new List<OrderItemDto>();
        public long? Customer_ID { get; set; }
        public long? Restaurant_ID { get; set; }
        public long? Outlet_ID { get; set; }
    }
}
