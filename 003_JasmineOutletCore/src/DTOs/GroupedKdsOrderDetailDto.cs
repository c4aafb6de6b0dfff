/*
 * Represents a kitchen display line that groups order details under one order master, and chooses
 * which of its two item names to show and how to print its quantity. The three name methods trim
 * both names, treat whitespace-only as missing, and fall back to whichever name exists.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class GroupedKdsOrderDetailDto
{
    public string Details_IDs { get; set; } = string.Empty;

    public long Master_ID { get; set; }

    public string Displayed_Name_PL { get; set; } = string.Empty;
    public string Displayed_Name_SL { get; set; } = string.Empty;

    public decimal Item_Qty { get; set; }

    /// <summary>
    /// Whole quantities print without decimals, so 3.00 gives "3"; fractional ones keep at most two
    /// places, so 2.50 gives "2.5".
    /// </summary>
    public string FormattedQty => Item_Qty == Math.Truncate(Item_Qty)
        ? ((int)Item_Qty).ToString()
        : Item_Qty.ToString("0.##");

    public string? Remarks { get; set; }
    public bool HasRemarks => !string.IsNullOrWhiteSpace(Remarks);
    public bool isServed { get; set; }
    public bool CanMarkServed => !isServed;

    public string GetDisplayedName(bool isArabic, bool showDualLanguage = false)
    {
        var primary = (Displayed_Name_PL ?? string.Empty).Trim();
        var secondary = (Displayed_Name_SL ?? string.Empty).Trim();

        // Both names appear only when requested, both are non-blank and they differ ignoring case;
        // the language chosen by isArabic goes on the first line.
        if (showDualLanguage &&
            !string.IsNullOrWhiteSpace(primary) &&
            !string.IsNullOrWhiteSpace(secondary) &&
            !string.Equals(primary, secondary, StringComparison.OrdinalIgnoreCase))
        {
            return isArabic
                ? secondary + "\n" + primary
                : primary + "\n" + secondary;
        }

        if (isArabic && !string.IsNullOrWhiteSpace(secondary))
        {
            return secondary;
        }

        return !string.IsNullOrWhiteSpace(primary) ? primary : secondary;
    }

    public string GetPrimaryDisplayedName(bool isArabic)
    {
        var primary = (Displayed_Name_PL ?? string.Empty).Trim();
        var secondary = (Displayed_Name_SL ?? string.Empty).Trim();

        if (isArabic && !string.IsNullOrWhiteSpace(secondary))
        {
            return secondary;
        }

        return !string.IsNullOrWhiteSpace(primary) ? primary : secondary;
    }

    /// <summary>
    /// Returns the name that GetPrimaryDisplayedName did not pick, or null in every case where
    /// GetDisplayedName would show a single line.
    /// </summary>
    public string? GetSecondaryDisplayedName(bool isArabic, bool showDualLanguage)
    {
        if (!showDualLanguage)
        {
            return null;
        }

        var primary = (Displayed_Name_PL ?? string.Empty).Trim();
        var secondary = (Displayed_Name_SL ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(primary) || string.IsNullOrWhiteSpace(secondary) || string.Equals(primary, secondary, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return isArabic ? primary : secondary;
    }
}
