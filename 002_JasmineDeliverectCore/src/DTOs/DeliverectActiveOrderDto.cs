/*
 * Holds one active aggregator order as a flat set of settable properties and adds read-only
 * helpers that turn those raw values into display text and status values. The helpers parse the
 * stored fee JSON into typed lines, pick a channel name and a public order number, map payment and
 * kitchen status strings to labels or ranks, and format the service time. None of them cache
 * anything: each getter or method recomputes from the current property values on every call. Some
 * helpers build on others: ChannelName calls DisplayOrderId, ShowCollection uses IsPaid, and
 * GetOrderKindBadgeText calls GetOrderKindName.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Jasmine.Outlet.Core.DTOs;

namespace Jasmine.Deliverect.Core.DTOs;

/// <summary>
/// Unified DTO for an active Deliverect aggregator order parsed from getActiveOrders response.
/// </summary>
public class DeliverectActiveOrderDto
{
    public long Master_ID { get; set; }
    public long Order_Seq { get; set; }
    public DateTime Open_DateTime { get; set; }
    public DateTime? Close_DateTime { get; set; }
    public long Order_Kind { get; set; }
    /// <summary>
    /// The null-forgiving initializer lets this non-nullable property compile without a value; it
    /// stays null until something assigns it.
    /// </summary>
    public string Cashier_Name { get; set; } = null!;
    public string? Order_Upper_Line { get; set; }
    public string? Order_Downer_Line { get; set; }
    public string? Master_Remarks { get; set; }
    public int Order_ItemsQty { get; set; }
    public decimal Value_Grand { get; set; }
    public decimal Value_Net { get; set; }
    public decimal Value_With_Tips { get; set; }
    public int? Payments_Count { get; set; }
    public decimal? Payments_Value { get; set; }
    public string? Payments_Status { get; set; }
    public bool Channel_Update_Pending { get; set; } = false;
    public bool Company_Selection_Required { get; set; } = false;
    public string? DT_ID { get; set; }
    public string? Working_Date { get; set; }
    public string? DC_Customer_Name { get; set; }
    public string? DC_Customer_Mobile { get; set; }
    public string? DC_Customer_Email { get; set; }
    public string? Order_PayOption { get; set; }
    public string? Integrator_Name { get; set; }
    public string? Integrator_Order_ID { get; set; }
    public int? Platform_Channel_ID { get; set; }
    public string? Channel_Order_ID { get; set; }
    public string? Channel_Order_Display_ID { get; set; }
    public string? Pickup_Time { get; set; }
    public string? Delivery_Time { get; set; }
    public bool? Delivery_Is_Asap { get; set; }
    public string? Courier_Delivery_By { get; set; }
    public string? Courier_Name { get; set; }
    public string? Courier_Phone { get; set; }
    public string? Customer_Access_Code { get; set; }
    public string? Address_Street { get; set; }
    public string? Address_Area { get; set; }
    public string? Address_City { get; set; }
    public string? Address_Notes { get; set; }
    public decimal? Bag_Fee { get; set; }
    public decimal? Service_Charge { get; set; }
    public decimal? Driver_Tip { get; set; }
    public string? Order_Notes { get; set; }
    public decimal? Delivery_Charges { get; set; }
    public decimal? Order_Tips { get; set; }
    public bool? Order_Is_Already_Paid { get; set; }
    public decimal? Payment_Amount { get; set; }
    public decimal? Payment_Due { get; set; }
    public int? Payment_Type { get; set; }
    public decimal? Payment_Rebate { get; set; }
    public bool Restaurant_Must_Collect { get; set; } = false;
    public decimal Collect_Amount { get; set; } = 0m;
    public string? Driver_Name { get; set; }
    public decimal? Discount { get; set; }
    public decimal? Discount_Amount { get; set; }
    public string? Discount_Remarks { get; set; }
    public decimal? Value_After_Discount { get; set; }
    public decimal? Value_With_Delivery_Charges { get; set; }
    public decimal? Tax_VAT { get; set; }
    public decimal? Order_Selective_TAX { get; set; }
    public decimal? Customer_Cash { get; set; }
    public decimal? Customer_Change { get; set; }
    public decimal? Tentative_Cost { get; set; }
    public decimal? Small_Order_Fee { get; set; }
    public decimal? Delivery_Cost { get; set; }
    public decimal? Customer_Tip { get; set; }

    // Deliverect order-level fees payload (mapped from channel/Deliverect fees object).
    public decimal? Value_ExtraFees { get; set; }
    /// <summary>
    /// Raw JSON that GetExtraFeeLines reads; it is expected to be an object whose "fees" property
    /// is an array of fee entries.
    /// </summary>
    public string? Extra_Fees_Json { get; set; }

    /// <summary>
    /// Typed line items parsed from <see cref="Extra_Fees_Json"/> (order-level fees on the getOrders payload).
    /// </summary>
    public List<DeliverectOrderExtraFeeLineDto> GetExtraFeeLines()
    {
        // Null, empty or whitespace JSON gives an empty list, so callers always receive a list and
        // never null.
        if (string.IsNullOrWhiteSpace(Extra_Fees_Json))
            return new List<DeliverectOrderExtraFeeLineDto>();

        // Any exception below is caught and turns into an empty list. One bad entry therefore
        // throws away the lines already parsed before it.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(Extra_Fees_Json);
            JsonElement root = doc.RootElement;
            // If the root is not a JSON object, TryGetProperty throws and the catch returns an
            // empty list. A root object with no "fees" array returns an empty list directly.
            if (!root.TryGetProperty("fees", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
                return new List<DeliverectOrderExtraFeeLineDto>();

            List<DeliverectOrderExtraFeeLineDto> lines = new List<DeliverectOrderExtraFeeLineDto>();
            foreach (JsonElement el in arr.EnumerateArray())
            {
                // A missing name or a JSON null becomes an empty string. A name that is not a
                // string makes GetString throw, which empties the whole result.
                string pl = el.TryGetProperty("feeNamePL", out JsonElement plEl)
                    ? plEl.GetString() ?? string.Empty
                    : string.Empty;
                string sl = el.TryGetProperty("feeNameSL", out JsonElement slEl)
                    ? slEl.GetString() ?? string.Empty
                    : string.Empty;
                // The amount is used only when it is a JSON number that fits in a decimal. A
                // quoted value such as "2.5", or no value at all, counts as 0.
                decimal amt = el.TryGetProperty("amountIncludingVat", out JsonElement amtEl)
                    && amtEl.ValueKind == JsonValueKind.Number
                    && amtEl.TryGetDecimal(out decimal dv)
                    ? dv
                    : 0m;
                // Entries with no names and a zero amount are dropped. For example,
                // {"amountIncludingVat":0} is skipped, but {"amountIncludingVat":2.5} is kept with
                // empty names.
                if (string.IsNullOrWhiteSpace(pl) && string.IsNullOrWhiteSpace(sl) && amt == 0m)
                    continue;

                lines.Add(new DeliverectOrderExtraFeeLineDto
                {
                    FeeNamePL = pl,
                    FeeNameSL = sl,
                    AmountIncludingVat = amt
                });
            }

            return lines;
        }
        catch
        {
            return new List<DeliverectOrderExtraFeeLineDto>();
        }
    }
    public string Order_Kind_Desc_PL { get; set; } = string.Empty;
    public string Order_Kind_Desc_SL { get; set; } = string.Empty;
    public string Order_Origin { get; set; } = string.Empty;
    public string Waiter_Name { get; set; } = string.Empty;
    public string Kitchen_Status { get; set; } = string.Empty;
    public string Financial_Status { get; set; } = string.Empty;

    /// <summary>
    /// Restaurant channel name taken from the POS order title prefix, with delivery metadata fallback.
    /// </summary>
    public string ChannelName
    {
        get
        {
            string suffix = " (" + DisplayOrderId + ")";
            // The upper line is trimmed only when it ends with " (" + DisplayOrderId + ")", and
            // the match is case-sensitive. For example, with DisplayOrderId "BT-12", "Shop
            // (BT-12)" gives "Shop".
            if (Order_Upper_Line != null && Order_Upper_Line.EndsWith(suffix, StringComparison.Ordinal))
            {
                return Order_Upper_Line.Substring(0, Order_Upper_Line.Length - suffix.Length);
            }

            // When the suffix does not match, the order of choice is Integrator_Name, then the
            // untrimmed upper line, then the literal "Aggregator".
            if (string.IsNullOrWhiteSpace(Integrator_Name))
            {
                return string.IsNullOrWhiteSpace(Order_Upper_Line) ? "Aggregator" : Order_Upper_Line;
            }

            return Integrator_Name;
        }
    }

    /// <summary>
    /// Friendly public order identifier displayed on receipt/card (e.g. BT-12.HG4DB).
    /// </summary>
    public string DisplayOrderId
    {
        get
        {
            // Display ID is preferred over channel order ID. If both are blank, the sequence
            // number is used, so Order_Seq 57 gives "#57".
            if (!string.IsNullOrWhiteSpace(Channel_Order_Display_ID))
            {
                return Channel_Order_Display_ID!;
            }

            if (!string.IsNullOrWhiteSpace(Channel_Order_ID))
            {
                return Channel_Order_ID!;
            }

            return $"#{Order_Seq}";
        }
    }

    /// <summary>
    /// True when order is fully paid.
    /// </summary>
    public bool IsPaid => Payments_Status == "Fully Paid";
    /// <summary>
    /// True when a prepaid order is awaiting explicit kitchen-channel acceptance.
    /// </summary>
    public bool IsAwaitingPrepaidAcceptance => Order_Is_Already_Paid == true && Kitchen_Status == "New";

    /// <summary>
    /// True when part payment or no payment state requires collection on the cash drawer row.
    /// </summary>
    public bool ShowCollection => Order_Is_Already_Paid == false && !IsPaid && Payments_Status != "Over Paid";

    /// <summary>
    /// The match on Payments_Status is exact and case-sensitive. A null value or any other spelling
    /// falls to "Unavailable".
    /// </summary>
    public string GetPaymentCoverageText(bool arabic)
    {
        return Payments_Status switch
        {
            "Fully Paid" => arabic ? "مدفوع بالكامل" : "Fully Paid",
            "Partially Paid" => arabic ? "مدفوع جزئياً" : "Partially Paid",
            "Over Paid" => arabic ? "مدفوع بالزيادة" : "Over Paid",
            "Unpaid" => arabic ? "غير مدفوع" : "Unpaid",
            _ => arabic ? "غير متاح" : "Unavailable"
        };
    }

    /// <summary>
    /// Returns a human-readable representation of the order kind based on the language setting.
    /// </summary>
    public string GetOrderKindName(bool isArabic)
    {
        // Order_Kind is compared with the OrderKinds constants. Any other value uses the stored
        // description texts instead.
        switch (Order_Kind)
        {
            case OrderKinds.DineIn: return isArabic ? "محلي" : "Dine In";
            case OrderKinds.Takeaway: return isArabic ? "سفري" : "Takeaway";
            case OrderKinds.DirectDelivery: return isArabic ? "توصيل مباشر" : "Direct Delivery";
            case OrderKinds.DeliveryCompany: return isArabic ? "توصيل المنصة" : "Platform Delivery";
            default:
                // If the primary description is blank, a generic "Online Order" label is used
                // whatever the secondary text holds. Arabic uses the secondary description only
                // when it is not blank and otherwise falls back to the primary one.
                if (string.IsNullOrWhiteSpace(Order_Kind_Desc_PL)) return isArabic ? "طلب خارجي" : "Online Order";
                return (isArabic && !string.IsNullOrWhiteSpace(Order_Kind_Desc_SL)) ? Order_Kind_Desc_SL : Order_Kind_Desc_PL;
        }
    }

    public string GetOrderKindBadgeText(bool isArabic)
    {
        // The badge shows exactly the same text as GetOrderKindName.
        return GetOrderKindName(isArabic);
    }

    /// <summary>
    /// Returns a formatted time string based on the service timing type (ASAP vs Pre-order).
    /// </summary>
    public (string Text, bool IsAsap) GetFormattedServiceTime(bool isArabic)
    {
        string? timeStr;
        // An explicit ASAP flag wins even when delivery or pickup times are present.
        if (Delivery_Is_Asap == true)
        {
            return (isArabic ? "⚡ فوري (ASAP)" : "⚡ ASAP", true);
        }

        // Delivery_Time takes priority, and Pickup_Time is read only when Delivery_Time is blank.
        timeStr = !string.IsNullOrWhiteSpace(Delivery_Time) ? Delivery_Time : Pickup_Time;
        // The time is parsed with invariant culture and RoundtripKind, so an ISO-style string with
        // an offset keeps that offset. It is then shown as 24-hour HH:mm in the machine's local
        // time zone.
        if (!string.IsNullOrWhiteSpace(timeStr) && DateTimeOffset.TryParse(timeStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset parsedTime))
        {
            // Only Takeaway gets the Pickup label. Every other kind, dine-in included, is labelled
            // Delivery.
            string typeLabel = (Order_Kind == OrderKinds.Takeaway)
                ? (isArabic ? "استلام" : "Pickup")
                : (isArabic ? "توصيل" : "Delivery");
            return ($"🕒 {typeLabel}: {parsedTime.LocalDateTime:HH:mm}", false);
        }

        // A missing or unparseable time also reports ASAP with IsAsap true, so callers cannot tell
        // it apart from an order explicitly flagged ASAP.
        return (isArabic ? "⚡ فوري (ASAP)" : "⚡ ASAP", true);
    }

    /// <summary>
    /// Numeric status index derived from the kitchen status.
    /// </summary>
    public int StatusNumber
    {
        get
        {
            // Null becomes empty and surrounding spaces are removed. All comparisons below ignore
            // case, so " ready " maps to 70.
            string normalized = (Kitchen_Status ?? string.Empty).Trim();

            if (string.Equals(normalized, "New", StringComparison.OrdinalIgnoreCase))
                return 10;
            if (string.Equals(normalized, "Accepted", StringComparison.OrdinalIgnoreCase))
                return 20;
            // Both spellings of preparation are accepted, along with printed and sent states, and
            // all share rank 50.
            if (string.Equals(normalized, "Under Preperation", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Under Preparation", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Preparing", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Printed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Sent", StringComparison.OrdinalIgnoreCase))
                return 50;
            if (string.Equals(normalized, "Ready For Service", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Ready", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Served", StringComparison.OrdinalIgnoreCase))
                return 70;
            if (string.Equals(normalized, "Finalized", StringComparison.OrdinalIgnoreCase))
                return 90;
            if (string.Equals(normalized, "Forced Closed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Closed", StringComparison.OrdinalIgnoreCase))
                return 110;

            // An empty or unrecognised status gets the same rank as "New". The ranks rise along
            // the lifecycle (10, 20, 50, 70, 90, 110), so they can be compared to order statuses.
            return 10;
        }
    }
}
