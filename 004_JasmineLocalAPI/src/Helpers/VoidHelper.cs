namespace JasmineLocalAPI.Helpers
{
    /// <summary>
    /// Names written to AfterKitchenVoids. OrdersDetails keeps an item's add-on names joined with
    /// '#'; the voided line shows the item with its add-ons, primary language first and the
    /// secondary after " / " when it differs. Example: "Burger", "Cheese#Bacon", "برجر", "" gives
    /// "Burger + Cheese + Bacon / برجر".
    /// </summary>
    public static class VoidHelper
    {
        public static string BuildFullDisplayedName(string namePl, string addOnsPl, string nameSl, string addOnsSl)
        {
            string pl = WithAddOns(namePl, addOnsPl);
            string sl = WithAddOns(nameSl, addOnsSl);
            return string.IsNullOrEmpty(sl) || sl == pl ? pl : pl + " / " + sl;
        }

        private static string WithAddOns(string name, string addOns)
        {
            var parts = (addOns ?? string.Empty).Split('#', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string item = (name ?? string.Empty).Trim();
            return parts.Length == 0 ? item : item + " + " + string.Join(" + ", parts);
        }
    }
}
