/*
 * Chooses between a pro forma receipt and a simplified tax invoice.
 */
namespace Jasmine.Outlet.Core.Printing
{
    public enum CustomerReceiptMode
    {
        ProForma,
        SimplifiedTaxInvoice
    }
}
