namespace Jasmine.Outlet.Core.Printing;

public class CustomerCheckReceiptOptions
{
    /// <summary>
    /// Adds a "Re-Printed" banner to the customer check.
    /// </summary>
    public bool IsReprint { get; set; }
    public CustomerReceiptMode ReceiptMode { get; set; }
    public string? CashierName { get; set; }
    public string? PaymentMethod { get; set; }
    /// <summary>
    /// Tendered and change amounts print only when positive, and only outside pro-forma mode.
    /// </summary>
    public decimal? PaidAmount { get; set; }
    public decimal? ChangeAmount { get; set; }
    public string RestaurantName { get; set; } = "Sample Restaurant";
    public string BranchName { get; set; } = "Food & Bevarage";
    public string CurrencySymbol { get; set; } = "QR";
    public bool Is80mm { get; set; } = true;
    public string? CustomReceiptFooter { get; set; }
    /// <summary>
    /// Printed only in pro-forma mode; ignored for tax invoices.
    /// </summary>
    public string? ProFormaPaymentNote { get; set; }
}
