using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace JasmineLocalAPI.Helpers
{
    /// <summary>
    /// Order header amounts the VAT split starts from. Item prices (Item_TaxedPrice), delivery
    /// charges and the discount are VAT-inclusive at the outlet's VAT rate.
    /// </summary>
    public class OrderTaxContext
    {
        public decimal ValueGrand { get; set; }
        public decimal DeliveryCharges { get; set; }
        public decimal Discount { get; set; }
        public decimal OutletVATPercentage { get; set; }
        public int CurrencyDecimals { get; set; } = 2;
    }

    /// <summary>
    /// One extra fee as stored in Extra_Fees_Json ("fees" array), already split into its
    /// VAT-exclusive part, its VAT and its VAT-inclusive amount.
    /// </summary>
    public class TaxFeeInput
    {
        public string TaxCategory { get; set; } = string.Empty;
        public decimal ResolvedTaxPercentage { get; set; }
        public string? TaxExemptionReasonCode { get; set; }
        public string? TaxExemptionReason { get; set; }
        public decimal AmountExcludingVAT { get; set; }
        public decimal VATAmount { get; set; }
        public decimal AmountIncludingVAT { get; set; }
    }

    /// <summary>
    /// One line of the tax summary: the amounts taxed at one category and rate.
    /// </summary>
    public class TaxSummaryLine
    {
        public string TaxCategory { get; set; } = string.Empty;
        public decimal TaxPercentage { get; set; }
        public string? TaxExemptionReasonCode { get; set; }
        public string? TaxExemptionReason { get; set; }
        public decimal AmountExcludingVAT { get; set; }
        public decimal VATAmount { get; set; }
        public decimal AmountIncludingVAT { get; set; }
    }

    public class OrderTaxResult
    {
        /// <summary>Order total as charged: items, delivery and fees, less the discount, VAT included.</summary>
        public decimal TotalNetInclusive { get; set; }
        /// <summary>The same total without VAT.</summary>
        public decimal TotalVATExclusive { get; set; }
        public decimal VATTax { get; set; }
        public List<TaxSummaryLine> Lines { get; set; } = new();
        /// <summary>The lines and totals as JSON, stored in OrdersMaster.Tax_Summary_Json.</summary>
        public string TaxSummaryJson { get; set; } = string.Empty;
    }

    /// <summary>
    /// Splits an order's total into VAT-exclusive amount and VAT, per tax category and rate.
    /// </summary>
    public static class TaxCalculatorHelper
    {
        /// <summary>
        /// Rounds to the currency's minor unit, halves away from zero (1.0005 at 3 decimals gives 1.001).
        /// </summary>
        public static decimal RoundCurrency(decimal amount, int decimals)
        {
            return Math.Round(amount, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Items plus delivery less discount carry the outlet VAT inside them: the exclusive part is
        /// rounded and the VAT is the remainder, so exclusive + VAT is exactly the amount charged
        /// (22.500 at 5% gives 21.429 + 1.071). A negative base counts as 0. Fees come already
        /// split and are added as they are.
        /// </summary>
        public static OrderTaxResult Calculate(OrderTaxContext context, IEnumerable<TaxFeeInput>? fees)
        {
            int decimals = context.CurrencyDecimals;
            decimal rate = Math.Max(0m, context.OutletVATPercentage);

            decimal orderIncl = RoundCurrency(Math.Max(0m, context.ValueGrand + context.DeliveryCharges - context.Discount), decimals);
            decimal orderExcl = rate > 0 ? RoundCurrency(orderIncl / (1m + rate / 100m), decimals) : orderIncl;

            var lines = new List<TaxSummaryLine>
            {
                new TaxSummaryLine
                {
                    TaxCategory = rate > 0 ? "Standard Rated" : "Zero Rated",
                    TaxPercentage = rate,
                    AmountExcludingVAT = orderExcl,
                    VATAmount = orderIncl - orderExcl,
                    AmountIncludingVAT = orderIncl
                }
            };

            foreach (var fee in fees ?? Enumerable.Empty<TaxFeeInput>())
            {
                var line = lines.FirstOrDefault(l =>
                    string.Equals(l.TaxCategory, fee.TaxCategory, StringComparison.OrdinalIgnoreCase) &&
                    l.TaxPercentage == fee.ResolvedTaxPercentage &&
                    l.TaxExemptionReasonCode == fee.TaxExemptionReasonCode);
                if (line == null)
                {
                    line = new TaxSummaryLine
                    {
                        TaxCategory = fee.TaxCategory,
                        TaxPercentage = fee.ResolvedTaxPercentage,
                        TaxExemptionReasonCode = fee.TaxExemptionReasonCode,
                        TaxExemptionReason = fee.TaxExemptionReason
                    };
                    lines.Add(line);
                }

                line.AmountExcludingVAT += fee.AmountExcludingVAT;
                line.VATAmount += fee.VATAmount;
                line.AmountIncludingVAT += fee.AmountIncludingVAT;
            }

            var result = new OrderTaxResult
            {
                Lines = lines,
                TotalVATExclusive = lines.Sum(l => l.AmountExcludingVAT),
                VATTax = lines.Sum(l => l.VATAmount),
                TotalNetInclusive = lines.Sum(l => l.AmountIncludingVAT)
            };

            result.TaxSummaryJson = JsonSerializer.Serialize(new
            {
                version = 1,
                currencyDecimals = decimals,
                outletVatPercentage = rate,
                lines = lines.Select(l => new
                {
                    taxCategory = l.TaxCategory,
                    taxPercentage = l.TaxPercentage,
                    taxExemptionReasonCode = l.TaxExemptionReasonCode,
                    taxExemptionReason = l.TaxExemptionReason,
                    amountExcludingVat = l.AmountExcludingVAT,
                    vatAmount = l.VATAmount,
                    amountIncludingVat = l.AmountIncludingVAT
                }),
                totalExcludingVat = result.TotalVATExclusive,
                totalVat = result.VATTax,
                totalIncludingVat = result.TotalNetInclusive
            });

            return result;
        }
    }
}
