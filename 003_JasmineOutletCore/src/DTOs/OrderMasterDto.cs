/*
 * Carries an order header with timing, kind, staff, totals, statuses, delivery details and extra
 * fees, and turns the stored extra-fees JSON into typed fee lines. GetExtraFeeLines never throws:
 * blank text, JSON without a fees array, or unparsable JSON all produce an empty list.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Jasmine.Outlet.Core.DTOs;

public class OrderMasterDto
{
    public long Master_ID { get; set; }
    public long Order_Seq { get; set; }
    public DateTime Open_DateTime { get; set; }
    public DateTime? Close_DateTime { get; set; }
    public long Order_Kind { get; set; }
    public string Order_Kind_Desc_PL { get; set; } = string.Empty;
    public string Order_Kind_Desc_SL { get; set; } = string.Empty;
    public string Order_Origin { get; set; } = string.Empty;
    public string Waiter_Name { get; set; } = string.Empty;
    public string? Cashier_Name { get; set; }
    public string? Order_Upper_Line { get; set; }
    public string? Order_Downer_Line { get; set; }
    public string? Master_Remarks { get; set; }
    public int Order_ItemsQty { get; set; }
    public decimal Value_Grand { get; set; }
    public decimal Value_Net { get; set; }

    public string Kitchen_Status { get; set; } = string.Empty;
    public string Financial_Status { get; set; } = string.Empty;

    /// <summary>
    /// Held as text here, unlike the numeric DT_ID in DinnerTableDto.
    /// </summary>
    public string? DT_ID { get; set; }
    public string? Working_Date { get; set; }
    public decimal Delivery_Charges { get; set; }
    public decimal Order_Tips { get; set; }
    public decimal Discount_Amount { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax_VAT { get; set; }

    public string? DC_Customer_Name { get; set; }
    public string? DC_Customer_Mobile { get; set; }
    public string? Order_PayOption { get; set; }
    /// <summary>
    /// Nullable, unlike the other money fields.
    /// </summary>
    public decimal? Payment_Amount { get; set; }
    public string? Driver_Name { get; set; }
    public string? Address_Street { get; set; }
    public string? Address_Area { get; set; }
    public string? Address_City { get; set; }
    public string? Address_Notes { get; set; }
    public string? Order_Notes { get; set; }

    public decimal Value_ExtraFees { get; set; }

    /// <summary>JSON يحتوي مصفوفة fees بعناصر feeNamePL، feeNameSL، amountIncludingVat.</summary>
    public string? Extra_Fees_Json { get; set; }

    public List<OrderExtraFeeLineDto> GetExtraFeeLines()
    {
        if (string.IsNullOrWhiteSpace(Extra_Fees_Json))
        {
            return new List<OrderExtraFeeLineDto>();
        }

        try
        {
            // The using declaration disposes the document when the method exits, which returns its
            // pooled memory.
            using var doc = JsonDocument.Parse(Extra_Fees_Json);
            // The root must be an object holding a fees array; a root that is not an object makes
            // TryGetProperty throw, and the catch turns that into an empty list.
            if (!doc.RootElement.TryGetProperty("fees", out var feesEl) || feesEl.ValueKind != JsonValueKind.Array)
            {
                return new List<OrderExtraFeeLineDto>();
            }

            var list = new List<OrderExtraFeeLineDto>();
            foreach (var item in feesEl.EnumerateArray())
            {
                // Missing names become empty strings; a name that is not a JSON string makes
                // GetString throw, which empties the whole result through the catch.
                var pl = item.TryGetProperty("feeNamePL", out var pEl) ? pEl.GetString() ?? string.Empty : string.Empty;
                var sl = item.TryGetProperty("feeNameSL", out var sEl) ? sEl.GetString() ?? string.Empty : string.Empty;
                // The amount counts only when it is a JSON number that fits a decimal; strings or
                // absent values give 0.
                var amt = item.TryGetProperty("amountIncludingVat", out var aEl) && aEl.ValueKind == JsonValueKind.Number && aEl.TryGetDecimal(out var d) ? d : 0m;
                // Entries with no name and a zero amount are dropped:
                // {"feeNamePL":"","amountIncludingVat":0} is skipped, but {"amountIncludingVat":5}
                // is kept.
                if (!string.IsNullOrWhiteSpace(pl) || !string.IsNullOrWhiteSpace(sl) || amt != 0m)
                {
                    list.Add(new OrderExtraFeeLineDto { FeeNamePL = pl, FeeNameSL = sl, AmountIncludingVat = amt });
                }
            }

            return list;
        }
        catch
        {
            return new List<OrderExtraFeeLineDto>();
        }
    }
}

/// <summary>
/// One extra fee line built by GetExtraFeeLines; the amount is read from the amountIncludingVat
/// key.
/// </summary>
public sealed class OrderExtraFeeLineDto
{
    public string FeeNamePL { get; set; } = string.Empty;
    public string FeeNameSL { get; set; } = string.Empty;
    public decimal AmountIncludingVat { get; set; }
}
