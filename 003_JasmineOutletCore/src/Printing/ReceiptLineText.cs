/*
 * Splits text at CRLF, LF or CR into its first line and an array of the rest, which is empty for
 * single-line text.
 */
namespace Jasmine.Outlet.Core.Printing;

internal static class ReceiptLineText
{
    internal static (string First, string[] ExtraLines) SplitName(string text)
    {
        var parts = text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
        return (parts[0], parts[1..]);
    }
}
