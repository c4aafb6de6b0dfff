/*
 * One payment part of a settlement: account, kind, account name, amount and optional remarks.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class PaymentTenderDto
{
    public long AccountId { get; set; }
    public string PaymentKind { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Remarks { get; set; }
}
