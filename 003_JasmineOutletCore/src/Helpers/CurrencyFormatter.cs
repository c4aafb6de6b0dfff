using System.Globalization;

namespace Jasmine.Outlet.Core.Helpers;

public static class CurrencyFormatter
{
    /// <summary>
    /// Returns a .NET numeric format string for the supplied currency minor unit.
    /// 3 minor units (BHD, KWD, OMR, JOD) maps to 3 decimal places; others map to 2.
    /// </summary>
    public static string GetFormatPattern(int minorUnit) => minorUnit == 3 ? "#,##0.000" : "#,##0.00";

    /// <summary>
    /// Formats a decimal amount using the currency's minor unit.
    /// Invariant culture is used so callers get a stable,
    /// dot-decimal output that can be safely concatenated with a currency symbol.
    /// </summary>
    public static string FormatAmount(decimal amount, int minorUnit = 2) =>
        amount.ToString(GetFormatPattern(minorUnit), CultureInfo.InvariantCulture);

    /// <summary>
    /// Same output as FormatAmount, e.g. 1234.5 gives "1,234.50" and gives "1,234.500" with minor
    /// unit 3.
    /// </summary>
    public static string FormatValue(decimal amount, int minorUnit = 2) => FormatAmount(amount, minorUnit);

    /// <summary>
    /// Formats an amount followed by the outlet's currency symbol.
    /// Returns just the number when no symbol is configured.
    /// </summary>
    public static string FormatWithSymbol(decimal amount, string? currencySymbol = "QR", int minorUnit = 2)
    {
        var formatted = FormatAmount(amount, minorUnit);
        // "NA" is treated like a missing symbol, so 5 gives just "5.00", not "5.00 NA".
        return string.IsNullOrWhiteSpace(currencySymbol) || currencySymbol == "NA"
            ? formatted
            : $"{formatted} {currencySymbol}";
    }

    /// <summary>
    /// Formats an amount with the outlet's PL or SL currency symbol, depending on the
    /// user's selected language. Arabic (<c>ar</c>) uses SL (Secondary Language) symbol; all
    /// other languages (English / default) use PL (Primary Language) symbol.
    /// </summary>
    public static string FormatWithCurrency(decimal amount, int minorUnit, string? symbolPL, string? symbolSL, string? language = "en")
    {
        // Arabic falls back to the PL symbol when the SL symbol is blank; a null language selects
        // PL.
        var chosenSymbol = string.Equals(language?.Trim(), "ar", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(symbolSL) ? symbolSL : symbolPL;

        return FormatWithSymbol(amount, chosenSymbol, minorUnit);
    }
}
