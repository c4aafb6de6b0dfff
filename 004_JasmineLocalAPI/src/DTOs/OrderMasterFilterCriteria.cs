/// <summary>
/// This DTO formalizes how incoming parameters to
/// the API action functions standardizes the process of 
/// conversion of JSON-object passed by incoming messages
/// into C# protocols etc.
/// </summary>
namespace JasmineLocalAPI.DTOs
{
    /// <summary>
    /// Nullable fields mean "no filter"; a null or unset value leaves that dimension unrestricted.
    /// </summary>
    public class OrderMasterFilterCriteria
    {
        public long? Customer_ID { get; set; }
        public long? Restaurant_ID { get; set; }
        public long? Outlet_ID { get; set; }
        public long? Master_ID { get; set; }
        public string? Waiter_Name { get; set; }
        public string? DT_ID { get; set; }
        public long? Order_Kind { get; set; }
        public string? Financial_Status { get; set; }
        public string? Kitchen_Status { get; set; }
        /// <summary>
        /// Working_Date is carried as text, so any date parsing or format check happens wherever
        /// these criteria are consumed.
        /// </summary>
        public string? Working_Date { get; set; }

        // Inbuilt POS business (vs 'Non_Inbuilt' = aggregator orders)
        public int? Order_Origin { get; set; }

        // Station filter: only masters with at least one detail routed to this station.
        public long? Station_ID { get; set; }

        // Only masters that have at least one detail still
        // qualifying as 'partial' (started > 0, still waiting) - for the
        // serving-counter 'mark as delivered' button press. Folded into the
        // existing masters query/shape via a cheap WHERE EXISTS, no separate
        // endpoint or separate shape. Only the masters-level driver uses this.
        public bool OnlyWithUnservedItems { get; set; }
    }
}
