/*
 * Carries one line of an existing order: its ids, item, quantity, plain and taxed prices, who
 * added it and when, its served, sent and voided flags, and names in the PL and SL forms.
 */
namespace Jasmine.Outlet.Core.DTOs
{
    public class OrderDetailDto
    {
        /// <summary>
        /// Master_ID ties the line to its order, and Detail_ID identifies the line itself.
        /// </summary>
        public long Master_ID { get; set; }
        public long Detail_ID { get; set; }
        public long Item_ID { get; set; }
        public decimal Item_Qty { get; set; }
        public decimal Item_Price { get; set; }
        public decimal Item_TaxedPrice { get; set; }
        
        /// <summary>
        /// These non-nullable strings default to empty, so a newly built object never holds null in
        /// them.
        /// </summary>
        public string Added_By { get; set; } = string.Empty;
        public string Displayed_Name_PL { get; set; } = string.Empty;
        public string Displayed_Name_SL { get; set; } = string.Empty;
        
        public bool isServed { get; set; }
        public bool isSent { get; set; }
        public bool isVoided { get; set; }
        public DateTime Added_DateTime { get; set; }
        
        /// <summary>
        /// The send record and the add-on names are nullable and stay null until set.
        /// </summary>
        public string? Sent_By { get; set; }
        public DateTime? Sent_DateTime { get; set; }
        public string? AddOns_Names_PL { get; set; }
        public string? AddOns_Names_SL { get; set; }
        public string? Remarks { get; set; }

        public string Item_Name_PL { get; set; } = string.Empty;
        public string Item_Name_SL { get; set; } = string.Empty;
        /// <summary>
        /// Seat_No is a nullable string here, unlike the int? seat number on OrderItemDto.
        /// </summary>
        public string? Seat_No { get; set; }
    }
}
