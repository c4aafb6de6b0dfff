/*
 * Describes one item placed in the Items list of the create and add-details requests: menu item
 * and category, quantity, cost and prices, instructions, accounts, optional station, add-ons and
 * seat.
 */
namespace Jasmine.Outlet.Core.DTOs
{
    public class OrderItemDto
    {
        public string? Menu_Category_Kind { get; set; }
        public long Menu_Category_ID { get; set; }
        public long Menu_Item_ID { get; set; }
        public string Menu_Item_Name_PL { get; set; } = string.Empty;
        public string Menu_Item_Name_SL { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1, so an item built without a quantity counts as one unit.
        /// </summary>
        public int Ordered_Item_Qty { get; set; } = 1;
        public decimal Ordered_Item_Cost { get; set; }
        public decimal Ordered_Item_Price { get; set; }
        public decimal Ordered_Item_TaxedPrice { get; set; }
        public string? Ordered_Item_Instructions { get; set; }
        
        // Critical routing fields
        public long Revenue_Account { get; set; }
        /// <summary>
        /// The account fields are plain longs and read 0 when not set.
        /// </summary>
        public long Cost_Account { get; set; }
        public long? Station_ID { get; set; } // For Kitchen Display System routing

        // AddOns
        public string? Ordered_Item_AddOns_IDs { get; set; }
        /// <summary>
        /// Each add-on field holds the whole set of add-ons as one string.
        /// </summary>
        public string? Ordered_Item_AddOns_Names_PL { get; set; }
        public string? Ordered_Item_AddOns_Names_SL { get; set; }

        // Seat tracking
        public int? Seat_No { get; set; }
    }
}
