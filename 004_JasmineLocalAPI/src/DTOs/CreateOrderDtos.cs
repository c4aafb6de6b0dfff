/*
 * Request and response shapes for order entry. CreateOrderMasterRequest holds order-level
 * settings, with defaults for anything the client omits. CreateOrderWithDetailsRequest extends it
 * with item lines and a kitchen flag. AddOrderDetailsRequest carries lines for an order already
 * identified by Master_ID, without the master settings. Both line-carrying requests reuse
 * OrderItemDto for each line, and OrderDetailDto holds one order line with its sent, served and
 * voided state.
 */
using System.ComponentModel.DataAnnotations;

namespace JasmineLocalAPI.DTOs
{
    /// <summary>
    /// Seat_No is a string here while OrderItemDto uses int?, and Item_Qty is decimal where
    /// Ordered_Item_Qty is int, so moving values between the two shapes needs a conversion.
    /// </summary>
    public class OrderDetailDto
    {
        public string Added_By { get; set; } = string.Empty;
        public long Master_ID { get; set; }
        public long Detail_ID { get; set; }
        public long Item_ID { get; set; }
        public decimal Item_Qty { get; set; }
        public decimal Item_Price { get; set; }
        public decimal Item_TaxedPrice { get; set; }
        public bool isServed { get; set; }
        public bool isSent { get; set; }
        public bool isVoided { get; set; }
        public DateTime Added_DateTime { get; set; }
        /// <summary>
        /// Both are nullable, so a line can carry no sender or send time alongside its isSent flag.
        /// </summary>
        public string? Sent_By { get; set; }
        public DateTime? Sent_DateTime { get; set; }
        public string? AddOns_Names_PL { get; set; }
        public string? AddOns_Names_SL { get; set; }
        public string? Remarks { get; set; }
        public string? Seat_No { get; set; }
        public string? Integrator_Line_ID { get; set; }
        public string? Item_PLU { get; set; }
        public string Displayed_Name_PL { get; set; } = string.Empty;
        public string Displayed_Name_SL { get; set; } = string.Empty;
        public string Item_Name_PL { get; set; } = string.Empty;
        public string Item_Name_SL { get; set; } = string.Empty;
    }

    public class CreateOrderMasterRequest
    {
        public long? Customer_ID { get; set; }
        public long? Restaurant_ID { get; set; }
        public long? Outlet_ID { get; set; }
        public string? DT_ID { get; set; }
        /// <summary>
        /// An omitted Order_Kind binds to OrderKinds.DineIn rather than to zero.
        /// </summary>
        public long Order_Kind { get; set; } = OrderKinds.DineIn;
        public int Order_Origin { get; set; } = 2;
        public string? Order_Upper_Line { get; set; }
        public string? Order_Downer_Line { get; set; }
        public string? Master_Remarks { get; set; }
        public string? Kitchen_Status { get; set; }
        public string? Financial_Status { get; set; }
        /// <summary>
        /// With the empty-string default, a body that omits Waiter_Name fails model validation,
        /// because [Required] rejects empty strings unless AllowEmptyStrings is set.
        /// </summary>
        [Required]
        public string Waiter_Name { get; set; } = string.Empty;
        public string? Order_PayOption { get; set; }
        public long Address_ID { get; set; } = 0;
        public string? Driver_Name { get; set; }
        /// <summary>
        /// The 0.00m literals keep a scale of two, so an untouched value formats as 0.00 rather
        /// than 0.
        /// </summary>
        public decimal Delivery_Charges { get; set; } = 0.00m;
        public decimal Discount { get; set; } = 0.00m;
        public decimal Order_Tips { get; set; } = 0.00m;
        public string? Extra_Fees_Json { get; set; }
        public decimal Value_ExtraFees { get; set; } = 0.00m;
        /// <summary>
        /// An omitted cover count binds as 1, not 0.
        /// </summary>
        public int Order_Covers { get; set; } = 1;
        public string? DC_Customer_Name { get; set; }
        public string? DC_Customer_Mobile { get; set; }
        public string? DC_Customer_Email { get; set; }
        public long Company_ID { get; set; } = 0;
        public string? Integrator_Name { get; set; }
        public string? Integrator_Order_ID { get; set; }
        public int? Platform_Channel_ID { get; set; }
        public string? Channel_Order_ID { get; set; }
        public string? Channel_Order_Display_ID { get; set; }
        public string? Operational_Payload_Json { get; set; }
    }

    public class OrderItemDto
    {
        public string Menu_Category_Kind { get; set; } = string.Empty;
        public long Menu_Category_ID { get; set; }
        public long Menu_Item_ID { get; set; }
        public string Menu_Item_Name_PL { get; set; } = string.Empty;
        public string Menu_Item_Name_SL { get; set; } = string.Empty;
        /// <summary>
        /// A line that omits its quantity binds as a single unit.
        /// </summary>
        public int Ordered_Item_Qty { get; set; } = 1;
        public decimal Ordered_Item_Cost { get; set; }
        public decimal Ordered_Item_Price { get; set; }
        public decimal Ordered_Item_TaxedPrice { get; set; }
        public string? Ordered_Item_Instructions { get; set; }
        public long Revenue_Account { get; set; }
        public long Cost_Account { get; set; }
        public long? Station_ID { get; set; }
        /// <summary>
        /// Add-on IDs and both name sets each travel as one string rather than as a list.
        /// </summary>
        public string? Ordered_Item_AddOns_IDs { get; set; }
        public string? Ordered_Item_AddOns_Names_PL { get; set; }
        public string? Ordered_Item_AddOns_Names_SL { get; set; }
        public int? Seat_No { get; set; }
        public string? Integrator_Line_ID { get; set; }
        public string? Item_PLU { get; set; }
        public bool Is_Fee_Line { get; set; }
    }

    /// <summary>
    /// Inherits every master field, so one body carries both the order header and its Items.
    /// </summary>
    public class CreateOrderWithDetailsRequest : CreateOrderMasterRequest
    {
        /// <summary>
        /// [Required] only rejects null. An omitted Items keeps its empty default list and passes
        /// validation, and so does an explicit empty array.
        /// </summary>
        [Required]
        public List<OrderItemDto> Items { get; set; } = new List<OrderItemDto>();

        /// <summary>
        /// Defaults to true, so a body without this flag binds it as true.
        /// </summary>
        public bool SendToKitchen { get; set; } = true;
    }

    public class AddOrderDetailsRequest
    {
        // --- Identifiers & Routing ---
        public long? Customer_ID { get; set; }
        public long? Restaurant_ID { get; set; }
        public long? Outlet_ID { get; set; }
        /// <summary>
        /// long cannot be null, so [Required] never fails here. An omitted Master_ID binds as 0 and
        /// passes validation.
        /// </summary>
        [Required]
        public long Master_ID { get; set; }
        [Required]
        public string User_Name { get; set; } = string.Empty;
        [Required]
        public List<OrderItemDto> Items { get; set; } = new List<OrderItemDto>();
    }

/// <summary>
/// Status starts as OK, Message as empty and CreatedDetailIDs as an empty list rather than null, so
/// a result only differs from these values where its producer sets them.
/// </summary>
public class OrderOperationResultDto
{
    public int TotalItemsQty { get; set; }
    public List<long> CreatedDetailIDs { get; set; } = new();
    public string Working_Date { get; set; }= string.Empty;
    public decimal Value_Grand { get; set; }        // grand total value
    public decimal Value_Net { get; set; }          // Net total value
    public long Master_ID { get; set; }
    public long Order_Seq { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Status { get; set; } = "OK";
}
}
