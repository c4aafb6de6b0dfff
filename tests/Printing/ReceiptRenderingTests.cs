using Jasmine.Outlet.Core.DTOs;
using Jasmine.Outlet.Core.Printing;
using SkiaSharp;

namespace Jasmine.Tests.Printing;

public class ReceiptRenderingTests
{
    private static OrderMasterDto Order() => new()
    {
        Master_ID = 9001, Order_Seq = 17, Order_Kind = 2, Order_Kind_Desc_PL = "Takeaway Order",
        Open_DateTime = new DateTime(2025, 3, 1, 12, 30, 0), Close_DateTime = new DateTime(2025, 3, 1, 12, 55, 0),
        Value_Grand = 57m, Value_Net = 57m, Tax_VAT = 7.43m, Waiter_Name = "Huda", Cashier_Name = "Sami"
    };

    private static List<ReceiptLineDto> Items(bool withModifiers = true) => new()
    {
        // Lines after the first line of a name are the item's modifiers.
        new(withModifiers ? "Chicken Shawarma\n+ Extra garlic\n+ No pickles" : "Chicken Shawarma",
            withModifiers ? "شاورما دجاج\nثوم إضافي" : "شاورما دجاج", 2, 45m),
        new("Lemon Mint", "ليمون بالنعناع", 1, 12m)
    };

    private static List<PaymentTenderDto> Tenders(int count) => Enumerable.Range(1, count)
        .Select(i => new PaymentTenderDto { AccountId = i, AccountName = i == 1 ? "Cash" : "Visa", Amount = 57m / count }).ToList();

    private static readonly CustomerCheckReceiptOptions Customer = new() { ReceiptMode = CustomerReceiptMode.SimplifiedTaxInvoice, PaymentMethod = "Cash", Is80mm = true };
    private static readonly AccountantCheckReceiptOptions Accountant = new() { Is80mm = false };

    /// <summary>Checks the GS v 0 header and returns the height it encodes.</summary>
    private static int RasterHeight(byte[] raster, int paperDots)
    {
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0x00 }, raster[..4]);
        int widthBytes = raster[4] | raster[5] << 8;
        int height = raster[6] | raster[7] << 8;
        Assert.Equal(paperDots / 8, widthBytes);
        Assert.True(height > 300);
        Assert.Equal(8 + widthBytes * height, raster.Length);
        Assert.Contains(raster.Skip(8), b => b != 0);
        return height;
    }

    [Fact]
    public void L3_customer_check_gives_raster_of_the_drawn_height_with_modifier_lines()
    {
        int height = RasterHeight(CustomerCheckReceiptFormatter.BuildReceiptRaster(Order(), Items(), Customer), 576);
        int plain = RasterHeight(CustomerCheckReceiptFormatter.BuildReceiptRaster(Order(), Items(withModifiers: false), Customer), 576);
        Assert.True(height > plain, $"modifier lines should add height: {height} vs {plain}");

        // A fee whose amount is text still prints its line (at zero) beside the other fee.
        var withFees = Order();
        withFees.Extra_Fees_Json = """{"fees":[{"feeNamePL":"Service","amountIncludingVat":"2.5"},{"feeNamePL":"Bag","amountIncludingVat":1.5}]}""";
        Assert.Equal(new[] { 0m, 1.5m }, withFees.GetExtraFeeLines().Select(l => l.AmountIncludingVat));
        Assert.True(RasterHeight(CustomerCheckReceiptFormatter.BuildReceiptRaster(withFees, Items(), Customer), 576) > height);
    }

    [Fact]
    public void L3_accountant_copy_lists_both_payment_tenders()
    {
        int two = RasterHeight(AccountantCheckReceiptFormatter.BuildReceiptRaster(Order(), Items(), Tenders(2), Accountant), 384);
        int one = RasterHeight(AccountantCheckReceiptFormatter.BuildReceiptRaster(Order(), Items(), Tenders(1), Accountant), 384);
        Assert.True(two > one, $"second tender should add a row: {two} vs {one}");
    }

    [Fact]
    public void L3_preview_png_has_paper_width_and_raster_height()
    {
        var dir = Directory.CreateTempSubdirectory("receipt-preview-");
        try
        {
            var customerPng = Path.Combine(dir.FullName, "customer.png");
            CustomerCheckReceiptFormatter.SaveReceiptPreviewImage(Order(), Items(), Customer, customerPng);
            using (var bmp = SKBitmap.Decode(customerPng))
            {
                Assert.Equal(576, bmp.Width);
                Assert.Equal(RasterHeight(CustomerCheckReceiptFormatter.BuildReceiptRaster(Order(), Items(), Customer), 576), bmp.Height);
            }

            var accountantPng = Path.Combine(dir.FullName, "accountant.png");
            AccountantCheckReceiptFormatter.SaveReceiptPreviewImage(Order(), Items(), Tenders(2), Accountant, accountantPng);
            using (var bmp = SKBitmap.Decode(accountantPng))
                Assert.Equal(384, bmp.Width);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
