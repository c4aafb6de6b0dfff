namespace Jasmine.Outlet.Core.DTOs
{
    /// <summary>
    /// Result of creating an order or adding details to it.
    /// </summary>
    public class OrderOperationResultDto
    {
        /// <summary>
        /// Status starts as "OK", so a result counts as successful unless the producer overwrites
        /// it.
        /// </summary>
        public string Status { get; set; } = "OK";
        public string Message { get; set; } = string.Empty;

        public long Master_ID { get; set; }
        public long Order_Seq { get; set; }
        /// <summary>
        /// Working_Date is carried as a string, not a DateTime.
        /// </summary>
        public string Working_Date { get; set; } = string.Empty;

        /// <summary>Detail_ID(s) just created.</summary>
        public List<long> CreatedDetailIDs { get; set; } = new List<long>();

        /// <summary>
        /// Whole-number total, though per-line quantities on OrderDetailDto are decimal.
        /// </summary>
        public int TotalItemsQty { get; set; }
        public decimal Value_Grand { get; set; }
        public decimal Value_Net { get; set; }
    }
}
