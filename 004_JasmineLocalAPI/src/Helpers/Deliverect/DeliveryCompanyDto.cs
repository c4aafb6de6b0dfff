/*
 * Holds one delivery company's settings: ids, name, active flag, two account numbers, remarks,
 * three per-order fee figures and an optional Deliverect channel link.
 */
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Helpers.Deliverect
{
    public class DeliveryCompanyDto
    {
        public long Customer_ID { get; set; }
        public long Restaurant_ID { get; set; }
        public long Company_ID { get; set; }
        public string Company_Name { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a new instance counts as active unless this is set.
        /// </summary>
        public bool isActive { get; set; } = true;
        public long Receivables_Account { get; set; }
        public long Expenses_Account { get; set; }
        public string Remarks { get; set; } = string.Empty;
        public decimal Per_Order_Percentage { get; set; }
        public decimal Per_Order_Fixed { get; set; }
        public decimal Per_Order_Minimum { get; set; }
        public long? Deliverect_Channel_ID { get; set; }
        public string? Deliverect_Channel_Link_ID { get; set; }
    }
}
