/*
 * Renders the bilingual customer copy of an order check as ESC/POS raster bytes or as a saved
 * preview image, and the raster path can reuse a renderer supplied by the caller. PopulateRenderer
 * builds the receipt from top to bottom. The paper width in the options chooses between a 58mm
 * item table, with the quantity folded into the name, and an 80mm table with its own quantity
 * column. The receipt mode switches the title between a pro-forma check and a simplified tax
 * invoice, and decides whether a pro-forma payment note or the tender details print.
 * FormatAddressDetails supplies the delivery address block.
 */
using Jasmine.Outlet.Core.DTOs;
using Jasmine.Outlet.Core.Helpers;
using Zenvitia.Printing.Thermal.Rendering;
using System.Text;

namespace Jasmine.Outlet.Core.Printing;

/// <summary>
/// Builds the Customer Check receipt using the common Printing.Thermal canvas renderer.
/// </summary>
public static class CustomerCheckReceiptFormatter
{
    /// <summary>
    /// These are the 80mm column fractions, which sum to 1.0. The 58mm table uses 0.72 / 0.00 /
    /// 0.28 instead.
    /// </summary>
    private const float DefaultCol1Ratio = 0.60f;
    private const float DefaultCol2Ratio = 0.16f;
    private const float DefaultCol3Ratio = 0.24f;

    public static byte[] BuildReceiptRaster(
        OrderMasterDto order,
        IReadOnlyList<ReceiptLineDto> items,
        CustomerCheckReceiptOptions options,
        IReceiptCanvasRenderer? renderer = null)
    {
        var r = renderer ?? ReceiptCanvasRendererFactory.Create();
        PopulateRenderer(r, order, items, options);
        return r.RenderToEscPosRaster(options.Is80mm);
    }

    public static void SaveReceiptPreviewImage(
        OrderMasterDto order,
        IReadOnlyList<ReceiptLineDto> items,
        CustomerCheckReceiptOptions options,
        string filePath)
    {
        var r = ReceiptCanvasRendererFactory.Create();
        PopulateRenderer(r, order, items, options);
        r.SavePreviewImage(filePath, options.Is80mm);
    }

    private static void PopulateRenderer(IReceiptCanvasRenderer renderer, OrderMasterDto order, IReadOnlyList<ReceiptLineDto> items, CustomerCheckReceiptOptions options)
    {
        var restName = string.IsNullOrWhiteSpace(options.RestaurantName) ? "JASMINE RMS" : options.RestaurantName;
        // A blank branch name is passed as null rather than replaced with a placeholder.
        var branchName = string.IsNullOrWhiteSpace(options.BranchName) ? null : options.BranchName;
        renderer.AddHeader(restName, branchName);
        renderer.AddBlank(12);

        // Pro-forma checks print a not-a-tax-invoice title, shortened on 58mm paper. Every other
        // mode prints the simplified tax invoice title, and each title has an Arabic line below
        // it.
        if (options.ReceiptMode == CustomerReceiptMode.ProForma)
        {
            renderer.AddText(options.Is80mm ? "Pro-Forma Check — Not a Tax Invoice" : "Pro-Forma Check", ReceiptAlign.Center, 1.0f, bold: true);
            renderer.AddText(options.Is80mm ? "فاتورة مبدئية — ليست فاتورة ضريبية" : "فاتورة مبدئية", ReceiptAlign.Center, 1.0f);
        }
        else
        {
            renderer.AddText("Simplified Tax Invoice", ReceiptAlign.Center, 1.0f, bold: true);
            renderer.AddText("فاتورة ضريبية مبسطة", ReceiptAlign.Center, 1.0f);
        }
        renderer.AddText("فاتوره - نسخة العميل", ReceiptAlign.Center, 1.0f);

        if (options.IsReprint)
        {
            renderer.AddBlank(6);
            renderer.AddText("Re-Printed", ReceiptAlign.Center, 1.05f, bold: true);
        }
        renderer.AddBlank(8);

        // Unlike the accountant copy, a blank kind description always prints Direct Delivery
        // Order, whatever the order kind.
        var orderLabel = string.IsNullOrWhiteSpace(order.Order_Kind_Desc_PL) ? "Direct Delivery Order" : order.Order_Kind_Desc_PL;
        renderer.AddText(orderLabel, ReceiptAlign.Center, 1.25f, bold: true);
        
        if (!string.IsNullOrWhiteSpace(order.Order_Upper_Line))
        {
            renderer.AddText(order.Order_Upper_Line, ReceiptAlign.Center, 1.15f, bold: true);
        }

        if (!string.IsNullOrWhiteSpace(order.Order_Downer_Line))
        {
            renderer.AddText(order.Order_Downer_Line, ReceiptAlign.Center, 1.15f, bold: true);
        }
        renderer.AddBlank(6);

        renderer.AddLeftLabeledValue("Sequance No.(الرقم اليومي):", order.Order_Seq.ToString(), 1.0f);
        
        // An unset open time (DateTime.MinValue) is replaced by the current time. The date and
        // time use the current culture, with the time in 12-hour form and an AM/PM designator.
        var openDate = order.Open_DateTime != DateTime.MinValue ? order.Open_DateTime : DateTime.Now;
        renderer.AddLeftLabeledValue("Open Date (التاريخ):", openDate.ToString("dd/MM/yyyy"), 1.0f);
        renderer.AddLeftLabeledValue("Open Time (الوقت):", openDate.ToString("hh:mm tt"), 1.0f);

        renderer.AddDivider(true, false);

        if (!options.Is80mm)
        {
            // 58mm format
            renderer.Add3ColumnHeader("Item Name\r\nاسم المادة", string.Empty, "Price\r\nسعر", 0.72f, 0.00f, 0.28f);

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var (firstLineEn, extraLinesEn) = ReceiptLineText.SplitName(item.Item_Name_PL);
                var (firstLineAr, extraLinesAr) = ReceiptLineText.SplitName(item.Item_Name_SL);
                
                // On 58mm paper the quantity is prefixed to the name because the quantity column
                // has zero width. A quantity of 2 gives "2x " and 1.5 gives "1.5x ".
                var namePrefix = $"{item.Quantity:0.##}x ";

                // drawSeparator is false for the last item, so separators appear only between
                // rows.
                renderer.AddBilingualItemRow(
                    namePl: namePrefix + firstLineEn,
                    nameSl: firstLineAr,
                    qty: string.Empty, // no qty column
                    price: item.Amount.ToString("0.00#"),
                    remarks: null,
                    modifiersPl: extraLinesEn,
                    modifiersSl: extraLinesAr,
                    col1Ratio: 0.72f,
                    col2Ratio: 0.00f,
                    col3Ratio: 0.28f,
                    drawSeparator: i < items.Count - 1);
            }
        }
        else
        {
            // 80mm+ format
            renderer.Add3ColumnHeader("Item Name\r\nاسم المادة", "Qty\r\nكمية", "Price\r\nسعر", DefaultCol1Ratio, DefaultCol2Ratio, DefaultCol3Ratio);

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var (firstLineEn, extraLinesEn) = ReceiptLineText.SplitName(item.Item_Name_PL);
                var (firstLineAr, extraLinesAr) = ReceiptLineText.SplitName(item.Item_Name_SL);

                renderer.AddBilingualItemRow(
                    namePl: firstLineEn,
                    nameSl: firstLineAr,
                    qty: item.Quantity.ToString(),
                    price: item.Amount.ToString("0.00#"),
                    remarks: null,
                    modifiersPl: extraLinesEn,
                    modifiersSl: extraLinesAr,
                    col1Ratio: DefaultCol1Ratio,
                    col2Ratio: DefaultCol2Ratio,
                    col3Ratio: DefaultCol3Ratio,
                    drawSeparator: i < items.Count - 1);
            }
        }

        renderer.AddDivider(false, false);

        renderer.AddDivider(false, false);

        // Format the remarks and Special Instructions
        string? remarkText = null;
        // Master remarks take priority over order notes. Only one of them prints, wrapped at 36
        // characters and centered.
        if (!string.IsNullOrWhiteSpace(order.Master_Remarks))
        {
            remarkText = order.Master_Remarks;
        }
        else if (!string.IsNullOrWhiteSpace(order.Order_Notes))
        {
            remarkText = order.Order_Notes;
        }

        if (!string.IsNullOrWhiteSpace(remarkText))
        {
            renderer.AddBlank(4);
            var linesRem = WrapRemarksText(remarkText, 36);
            foreach (var line in linesRem)
            {
                renderer.AddText(line, ReceiptAlign.Center, 0.95f, bold: false);
            }
            renderer.AddBlank(4);
            renderer.AddDivider(false, false);
        }

        renderer.AddPair("Order Value (قيمة الطلب):", order.Value_Grand.ToString("0.00"), 1.0f);
        renderer.AddPair("Delivery Charges (التوصيل):", order.Delivery_Charges.ToString("0.00"), 1.0f);
        // The discount is Discount if positive, otherwise Discount_Amount if positive. Failing
        // both, and only when there are no extra fees, it is the gap between grand and net value.
        // Example: grand 50.00, net 45.00, both discount fields 0 and fees 0 gives 5.00, while any
        // extra fee forces 0.00.
        var disc = order.Discount > 0m ? order.Discount : order.Discount_Amount > 0m ? order.Discount_Amount : (order.Value_ExtraFees == 0m && order.Value_Grand > order.Value_Net) ? (order.Value_Grand - order.Value_Net) : 0m;
        renderer.AddPair("Discount (خصم):", disc.ToString("0.00"), 1.0f);

        var extraFeeLines = order.GetExtraFeeLines();
        // The fees section prints when there is a fee total or any fee line.
        if (order.Value_ExtraFees > 0m || extraFeeLines.Count > 0)
        {
            renderer.AddPair("Extra Fees (رسوم إضافية):", order.Value_ExtraFees.ToString("0.00"), 1.0f);
            foreach (var line in extraFeeLines)
            {
                var feeName = string.IsNullOrWhiteSpace(line.FeeNamePL) ? line.FeeNameSL : line.FeeNamePL;
                // The secondary name is added in parentheses only when it exists and differs from
                // the chosen name. Primary P with secondary S gives "  • P (S):", while a fee with
                // only S gives "  • S:".
                var lineLabel = !string.IsNullOrWhiteSpace(line.FeeNameSL) && !string.Equals(line.FeeNameSL, feeName, StringComparison.Ordinal)
                    ? $"  • {feeName} ({line.FeeNameSL}):"
                    : $"  • {feeName}:";

                renderer.AddPair(lineLabel, line.AmountIncludingVat.ToString("0.00"), 0.90f);
            }
        }

        // The boxed total is drawn at 0.95 on 58mm paper and at 1.15 on 80mm.
        renderer.AddBoxedTotal("Total (إجمالي):", order.Value_Net.ToString("0.00"), options.Is80mm ? 1.15f : 0.95f);
        renderer.AddPair("TAX / VAT (الضريبة):", order.Tax_VAT.ToString("0.00"), 1.0f);

        // Pro-forma checks show only the payment note. Other modes show the payment method, and
        // show the tendered and change amounts only when they are positive.
        if (options.ReceiptMode == CustomerReceiptMode.ProForma && !string.IsNullOrWhiteSpace(options.ProFormaPaymentNote))
        {
            renderer.AddDivider(false, false);
            renderer.AddPair("Payment / الدفع:", options.ProFormaPaymentNote, 1.0f, bold: true);
        }

        if (options.ReceiptMode != CustomerReceiptMode.ProForma && !string.IsNullOrWhiteSpace(options.PaymentMethod))
        {
            renderer.AddDivider(false, false);
            renderer.AddPair("Payment / طريقة الدفع:", options.PaymentMethod, 1.0f);
            
            if (options.PaidAmount.HasValue && options.PaidAmount.Value > 0m)
            {
                renderer.AddPair("Tendered / المدفوع:", options.PaidAmount.Value.ToString("0.00"), 1.0f);
            }
            if (options.ChangeAmount.HasValue && options.ChangeAmount.Value > 0m)
            {
                renderer.AddPair("Change / الباقي:", options.ChangeAmount.Value.ToString("0.00"), 1.0f, bold: true);
            }
        }

        // --- Delivery Address Details Block ---
        var addressBlock = FormatAddressDetails(order);
        // The address block is non-empty only for direct delivery orders that have at least one
        // address part.
        if (!string.IsNullOrWhiteSpace(addressBlock))
        {
            renderer.AddBlank(8);
            renderer.AddText("Address:", ReceiptAlign.Center, 1.15f, bold: true);
            renderer.AddText(addressBlock, ReceiptAlign.Center, 1.15f, bold: true);
        }

        renderer.AddBlank(8);
        // The default footer contains an embedded line break. Both it and any custom footer are
        // split on CRLF or LF, empty lines are dropped, and each remaining line is trimmed and
        // centered.
        var footerText = string.IsNullOrWhiteSpace(options.CustomReceiptFooter) ? "Thank you for dining with us we look\r\nforward to see you again" : options.CustomReceiptFooter;
        var footerLines = footerText.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in footerLines)
        {
            renderer.AddText(line.Trim(), ReceiptAlign.Center, 0.95f);
        }

        renderer.AddBlank(24);
        // The footer date and time come from the clock at print time, not from the order's open or
        // close times. The middle part is Master_ID even when it is zero.
        var footerDate = DateTime.Now.ToString("dd/MM/yyyy");
        var footerBill = order.Master_ID.ToString();
        var footerTime = DateTime.Now.ToString("HH:mm");
        renderer.Add3PartFooter(footerDate, footerBill, footerTime);

        renderer.AddBlank(8);
        renderer.AddText("Jasmine Management System", ReceiptAlign.Center, 0.95f);
        renderer.AddBlank(16);
    }

    /// <summary>
    /// This is a greedy wrap on single spaces: a word starts a new line when current length + word
    /// length + 1 exceeds the limit. With limit 36, a 3-character line plus a 32-character word
    /// totals 36 and still fits, while a 33-character word moves down. A first word longer than the
    /// limit stays whole.
    /// </summary>
    private static List<string> WrapRemarksText(string text, int maxLineLength)
    {
        var lines = new List<string>();
        var words = text.Split(' ');
        var currentLine = new System.Text.StringBuilder();
        foreach (var word in words)
        {
            if (currentLine.Length + word.Length + 1 > maxLineLength)
            {
                if (currentLine.Length > 0)
                {
                    lines.Add(currentLine.ToString().Trim());
                    currentLine.Clear();
                }
            }
            if (currentLine.Length > 0)
            {
                currentLine.Append(' ');
            }
            currentLine.Append(word);
        }
        if (currentLine.Length > 0)
        {
            lines.Add(currentLine.ToString().Trim());
        }
        return lines;
    }

    /// <summary>
    /// Builds a one-line delivery address from area, street and city joined by ", ", with notes
    /// added after " - ". Each part is trimmed and blank parts are skipped, so area A, an empty
    /// street, city C and notes N give "A, C - N". Any order kind other than direct delivery
    /// returns an empty string.
    /// </summary>
    public static string FormatAddressDetails(OrderMasterDto order)
    {
        if (order.Order_Kind != OrderKinds.DirectDelivery) return string.Empty;
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(order.Address_Area))
        {
            sb.Append(order.Address_Area.Trim());
        }
        if (!string.IsNullOrWhiteSpace(order.Address_Street))
        {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(order.Address_Street.Trim());
        }
        if (!string.IsNullOrWhiteSpace(order.Address_City))
        {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(order.Address_City.Trim());
        }
        if (!string.IsNullOrWhiteSpace(order.Address_Notes))
        {
            if (sb.Length > 0) sb.Append(" - ");
            sb.Append(order.Address_Notes.Trim());
        }
        return sb.ToString();
    }
}
