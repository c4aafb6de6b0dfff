/*
 * Carries one modifier set linked to a menu item, with its display order, title, choice limits and
 * optional messages for waiter and customer.
 */
namespace JasmineLocalAPI.DTOs
{
    public class MenuItemModifierSetDto
    {
        public long Item_ID { get; set; }
        public long Set_ID { get; set; }
        public long Display_Order { get; set; }
        public string Set_Title { get; set; } = string.Empty;

        /// <summary>
        /// Bounds on how many options may be chosen from this set.
        /// </summary>
        public int Min_Choice { get; set; }
        public int Max_Choice { get; set; }

        public string? Message_Waiter { get; set; }
        public string? Message_Customer_PL { get; set; }
        public string? Message_Customer_SL { get; set; }
    }
}
