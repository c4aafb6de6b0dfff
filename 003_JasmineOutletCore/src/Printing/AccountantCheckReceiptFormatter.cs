/*
 * Renders the accountant copy of an order check as ESC/POS raster bytes for printing or as a saved
 * preview image. Both public entry points create a new renderer and pass it to PopulateRenderer
 * before rendering or saving, so the preview and the printed copy use the same layout.
 * PopulateRenderer builds the receipt from top to bottom: header, order identity and staff, dates,
 * item table, totals, payments, closing stamp and footer. Blank order fields fall back to fixed
 * labels, and amounts are printed with the invariant culture.
 */
using Jasmine.Outlet.Core.DTOs;
using Jasmine.Outlet.Core.Helpers;
using Zenvitia.Printing.Thermal.Rendering;
using System.Text;

namespace Jasmine.Outlet.Core.Printing;

/// <summary>
/// Builds the Accountant Check (book/copy) receipt using the common Printing.Thermal canvas renderer.
/// </summary>
public static class AccountantCheckReceiptFormatter
{
    /// <summary>
    /// These are the item table column widths as fractions of the paper width. They add up to 1.0
    /// (0.60 + 0.16 + 0.24), and the header and every item row receive the same values so the
    /// columns line up.
    /// </summary>
    private const float DefaultCol1Ratio = 0.60f;
    private const float DefaultCol2Ratio = 0.16f;
    private const float DefaultCol3Ratio = 0.24f;

    public static byte[] BuildReceiptRaster(
        OrderMasterDto order,
        IReadOnlyList<ReceiptLineDto> items,
        List<PaymentTenderDto> payments,
        AccountantCheckReceiptOptions options)
    {
        var r = ReceiptCanvasRendererFactory.Create();
        PopulateRenderer(r, order, items, payments, options);
        return r.RenderToEscPosRaster(options.Is80mm);
    }

    public static void SaveReceiptPreviewImage(
        OrderMasterDto order,
        IReadOnlyList<ReceiptLineDto> items,
        List<PaymentTenderDto> payments,
        AccountantCheckReceiptOptions options,
        string filePath)
    {
        var r = ReceiptCanvasRendererFactory.Create();
        PopulateRenderer(r, order, items, payments, options);
        r.SavePreviewImage(filePath, options.Is80mm);
    }

    private static void PopulateRenderer(
        IReceiptCanvasRenderer renderer,
        OrderMasterDto order,
        IReadOnlyList<ReceiptLineDto> items,
        List<PaymentTenderDto> payments,
        AccountantCheckReceiptOptions options)
    {
        var restName = !string.IsNullOrWhiteSpace(options.RestaurantName) ? options.RestaurantName : "Sample Restaurant";
        var branchName = !string.IsNullOrWhiteSpace(options.BranchName) ? options.BranchName : "Food & Bevarage";
        renderer.AddHeader(restName, branchName);
        renderer.AddBlank(8);

        renderer.AddText("Check - Accountant Copy", ReceiptAlign.Center, 1.0f);
        renderer.AddBlank(6);

        // A stored kind description is used first. Otherwise the order kind picks the label, and
        // any kind other than takeaway or dine-in prints as a direct delivery order.
        var orderLabel = !string.IsNullOrWhiteSpace(order.Order_Kind_Desc_PL)
            ? order.Order_Kind_Desc_PL
            : order.Order_Kind switch
            {
                OrderKinds.Takeaway => "Takeaway Order",
                OrderKinds.DineIn => "Dine-In Order",
                _ => "Direct Delivery Order"
            };
        renderer.AddText(orderLabel, ReceiptAlign.Center, 1.20f, bold: true);
        renderer.AddBlank(8);

        // Master_ID is the preferred order number. When it is zero or negative, the sequence
        // number is shown in both columns.
        string primaryOrderNo = order.Master_ID > 0L ? order.Master_ID.ToString() : order.Order_Seq.ToString();
        string secondarySeqNo = order.Order_Seq.ToString();
        renderer.AddTwoColumnPairs("Order No.:", primaryOrderNo, "Order Seq.:", secondarySeqNo, 1.0f);
        renderer.AddBlank(4);

        // If no pay option is stored, the label is Split Payments when more than one tender is
        // passed, and a fixed app-company label otherwise. A null payments list counts as no
        // tenders.
        var paidBy = !string.IsNullOrWhiteSpace(order.Order_PayOption)
            ? order.Order_PayOption : (payments != null && payments.Count > 1 ? "Split Payments" : "Mobile App Company");
        renderer.AddLeftLabeledValue("Payed By:", paidBy, 1.0f);

        var waiter = !string.IsNullOrWhiteSpace(order.Waiter_Name) ? order.Waiter_Name : "Deliverect";
        renderer.AddLeftLabeledValue("Waiter:", waiter, 1.0f);

        var cashier = !string.IsNullOrWhiteSpace(order.Cashier_Name) ? order.Cashier_Name : (options.IsReprint ? "Unavailable" : "Sami");
        renderer.AddLeftLabeledValue("Cashier:", cashier, 1.0f);

        if (!string.IsNullOrWhiteSpace(order.Driver_Name))
        {
            renderer.AddLeftLabeledValue("Driver:", order.Driver_Name, 1.0f);
        }
        renderer.AddBlank(4);

        // Working_Date is printed as stored. Only when it is blank is today's date formatted as
        // dd/MM/yyyy.
        var workingDate = string.IsNullOrWhiteSpace(order.Working_Date)
            ? DateTime.Today.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : order.Working_Date;
        renderer.AddPair("Working Date:", workingDate, 1.0f);

        var openDateTime = order.Open_DateTime == DateTime.MinValue
            ? DateTime.Now.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : order.Open_DateTime.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        renderer.AddPair("Open Date / Time:", openDateTime, 1.0f);

        // A stored close time is always used. If it is missing, a first print stamps the current
        // time, while a reprint keeps null and prints Unavailable. That null also suppresses the
        // closing date/time pair near the end.
        var closeDateTime = order.Close_DateTime ?? (options.IsReprint ? null : DateTime.Now);
        var closeDateTimeText = closeDateTime?.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "Unavailable";
        renderer.AddPair("Close Date / Time:", closeDateTimeText, 1.0f);

        renderer.AddBlank(6);

        var aggregator = !string.IsNullOrWhiteSpace(order.Order_Upper_Line) ? order.Order_Upper_Line.Trim() : "Deliverect";
        var aggNo = !string.IsNullOrWhiteSpace(order.Order_Downer_Line) ? order.Order_Downer_Line.Trim() : "";
        var detailLine = !string.IsNullOrWhiteSpace(aggNo) ? $"Order Details: {aggregator} - {aggNo}" : $"Order Details: {aggregator}";
        
        var wrappedLines = WrapText(detailLine, maxCharsPerLine: 44);
        foreach (var wl in wrappedLines)
        {
            renderer.AddText(wl, ReceiptAlign.Start, 1.0f);
        }
        renderer.AddBlank(8);

        renderer.Add3ColumnHeader("Item Name", "Qty", "Price", DefaultCol1Ratio, DefaultCol2Ratio, DefaultCol3Ratio);
        renderer.AddDivider(false, false);

        foreach (var line in items)
        {
            // Only the first line of a multi-line item name goes in the name column. Any further
            // lines are drawn beneath it as modifiers.
            var (firstLine, extraLines) = ReceiptLineText.SplitName(line.Item_Name_PL);
            // Price uses the format 0.00# with the invariant culture, so 12.5 prints as 12.50 and
            // 12.345 keeps its third decimal.
            renderer.AddEnglishItemRow(
                name: firstLine,
                qty: line.Quantity.ToString(),
                price: line.Amount.ToString("0.00#", System.Globalization.CultureInfo.InvariantCulture),
                modifiers: extraLines,
                remarks: null,
                col1Ratio: DefaultCol1Ratio,
                col2Ratio: DefaultCol2Ratio,
                col3Ratio: DefaultCol3Ratio);
        }

        renderer.AddDivider(false, true);

        renderer.AddPair("Order Value:", order.Value_Grand.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), 1.0f);
        renderer.AddPair("Delivery Charges:", order.Delivery_Charges.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), 1.0f);
        renderer.AddPair("Discount:", order.Discount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), 1.0f);

        // The fees block prints when there is a fee total or at least one fee line, so itemized
        // fees still appear under a zero total.
        var extraFeeLines = order.GetExtraFeeLines();
        if (order.Value_ExtraFees > 0m || extraFeeLines.Count > 0)
        {
            renderer.AddPair("Extra Fees:", order.Value_ExtraFees.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), 1.0f);
            foreach (var line in extraFeeLines)
            {
                var feeName = !string.IsNullOrWhiteSpace(line.FeeNamePL) ? line.FeeNamePL : line.FeeNameSL;
                renderer.AddPair(
                    $"  • {feeName}:",
                    line.AmountIncludingVat.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    sizeMultiplier: 0.90f);
            }
        }

        // When a tips-inclusive value is supplied, amounts from here on may show a third decimal.
        // Otherwise they are fixed to two.
        var fmt = options.ValueWithTips.HasValue ? "0.00#" : "0.00";
        // The tip split needs both a tips-inclusive value and a positive tip. In that case the
        // main line is relabeled Net Order Value, and the tip and the total including tips follow
        // the tax line.
        var showNetSplit = options.ValueWithTips.HasValue && order.Order_Tips > 0m;
        renderer.AddPair(
            showNetSplit ? "Net Order Value:" : "Total:",
            order.Value_Net.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture),
            1.15f,
            true);
        renderer.AddPair("TAX / VAT:", order.Tax_VAT.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture), 1.0f);

        if (showNetSplit)
        {
            renderer.AddPair("Registered Tip:", order.Order_Tips.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture), 1.0f);
            renderer.AddPair(
                "Total Including Tips:",
                options.ValueWithTips!.Value.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture),
                1.15f,
                true);
        }

        renderer.AddBlank(8);
        renderer.AddText("Payments", ReceiptAlign.Start, 1.15f, bold: true);
        renderer.AddBlank(4);
        renderer.AddPair("Payment Method", "Amount", 1.0f, bold: true);
        renderer.AddDivider(false, false);

        // Tenders print one per row, with a divider only between rows. The closing divider after
        // the block ends the last row.
        if (payments != null && payments.Count > 0)
        {
            for (int i = 0; i < payments.Count; i++)
            {
                var p = payments[i];
                var pName = !string.IsNullOrWhiteSpace(p.AccountName) ? p.AccountName : "Payment";
                var pAmt = p.Amount.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
                renderer.AddPair(pName, pAmt, 1.0f);
                
                if (i < payments.Count - 1)
                {
                    renderer.AddDivider(false, true);
                }
            }
        }
        else if (options.IsReprint || options.ValueWithTips.HasValue)
        {
            // Reprints and tip-bearing prints that have no tender entries print this note instead
            // of creating a payment row.
            renderer.AddText("No recorded payment entries", ReceiptAlign.Start, 1.0f);
        }
        else
        {
            // On a first print without tenders, a single row is built from the pay option (or a
            // generic label) and the net order value.
            var singlePay = !string.IsNullOrWhiteSpace(order.Order_PayOption) ? order.Order_PayOption : "Payment";
            renderer.AddPair(singlePay, order.Value_Net.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), 1.0f);
        }
        renderer.AddDivider(false, false);

        renderer.AddBlank(6);
        // The closing stamp prints only when a close time exists. On a reprint, that means a close
        // time was stored.
        if (closeDateTime != null)
        {
            var dateOnly = closeDateTime.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var timeOnly = closeDateTime.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            renderer.AddPair(dateOnly, timeOnly, 0.95f);
        }

        renderer.AddBlank(4);
        renderer.AddText(options.CustomReceiptFooter, ReceiptAlign.Center, 1.05f);
    }

    /// <summary>
    /// This is a greedy word wrap. Words are split on spaces with empty entries dropped, and a word
    /// joins the current line while line length + 1 + word length stays within the limit. With
    /// limit 10, "ab cdef ghij" gives "ab cdef" and then "ghij", since 7 + 1 + 4 = 12. A word
    /// longer than the limit stays whole on its own line.
    /// </summary>
    private static List<string> WrapText(string text, int maxCharsPerLine)
    {
        var lines = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return lines;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = new StringBuilder();
        foreach (var w in words)
        {
            if (current.Length == 0) current.Append(w);
            else if (current.Length + 1 + w.Length <= maxCharsPerLine) current.Append(" ").Append(w);
            else { lines.Add(current.ToString()); current.Clear(); current.Append(w); }
        }
        if (current.Length > 0) lines.Add(current.ToString());
        return lines;
    }
}
