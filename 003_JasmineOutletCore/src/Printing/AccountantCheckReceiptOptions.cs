/*
 * Holds the settings for printing an accountant check receipt: the reprint flag, an optional total
 * with tips, header names, currency symbol, paper width flag and footer text, each with a default.
 */
namespace Jasmine.Outlet.Core.Printing;

public class AccountantCheckReceiptOptions
{
    public bool IsReprint { get; set; }
    public decimal? ValueWithTips { get; set; }
    public string RestaurantName { get; set; } = "Garden Bistro";
    public string BranchName { get; set; } = "Food & Bevarage";
    public string CurrencySymbol { get; set; } = "QR";
    public bool Is80mm { get; set; } = true;
    public string CustomReceiptFooter { get; set; } = "Jasmine Management System";
}
