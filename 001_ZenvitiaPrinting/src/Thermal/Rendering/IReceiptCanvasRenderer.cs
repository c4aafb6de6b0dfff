/*
 * Declares the drawing-style receipt API, in which lines, item rows and totals are placed on a
 * canvas and then turned into ESC/POS raster bytes or saved as a preview image. Layout methods
 * take size multipliers and column ratios instead of character widths. A static factory returns
 * the concrete renderer.
 */
using System;
using System.Collections.Generic;

namespace Zenvitia.Printing.Thermal.Rendering;

public enum ReceiptAlign
{
    Start,
    Center,
    End
}

public interface IReceiptCanvasRenderer
{
    void AddHeader(string title, string? subtitleArabic = null);
    void AddText(string text, ReceiptAlign align = ReceiptAlign.Start, float sizeMultiplier = 1.0f, bool bold = false);
    void AddPair(string left, string right, float sizeMultiplier = 1.0f, bool bold = false);
    void AddItemRow(string name, string qty, string price, float sizeMultiplier = 1.0f, bool bold = false);
    void AddDivider(bool thick = false, bool dashed = false);
    void AddBlank(int heightPx = 10);
    void AddLeftLabeledValue(string label, string boldValue, float sizeMultiplier = 1.0f);
    void AddTwoColumnPairs(string label1, string val1, string label2, string val2, float sizeMultiplier = 1.0f);
    /// <summary>
    /// The default ratios in this method and in AddBilingualItemRow sum to 1.0, as do those of
    /// AddEnglishItemRow. Callers who pass their own ratios should keep that total so the columns
    /// fill the paper width.
    /// </summary>
    void Add3ColumnHeader(string col1, string col2, string col3, float col1Ratio = 0.67f, float col2Ratio = 0.11f, float col3Ratio = 0.22f);
    void AddEnglishItemRow(string name, string qty, string price, IEnumerable<string>? modifiers = null, string? remarks = null, float col1Ratio = 0.60f, float col2Ratio = 0.16f, float col3Ratio = 0.24f);
    void AddBilingualItemRow(
        string namePl,
        string nameSl,
        string qty,
        string price,
        string? remarks = null,
        IEnumerable<string>? modifiersPl = null,
        IEnumerable<string>? modifiersSl = null,
        float col1Ratio = 0.67f, float col2Ratio = 0.11f, float col3Ratio = 0.22f,
        bool drawSeparator = true);
    void AddBoxedTotal(string label, string amount, float sizeMultiplier = 1.15f);
    void Add3PartFooter(string left, string center, string right, float sizeMultiplier = 0.8f);
    /// <summary>
    /// The paper width comes from is80mm alone, so the same content must be rendered again to
    /// target a different paper size.
    /// </summary>
    byte[] RenderToEscPosRaster(bool is80mm = true);
    void SavePreviewImage(string filePath, bool is80mm = true);
    /// <summary>
    /// This default body does nothing, so an implementation that does not override it skips images
    /// without an error.
    /// </summary>
    void AddPngImage(byte[] pngBytes, int maxWidthPx = 240, ReceiptAlign align = ReceiptAlign.Center) { }
}

/// <summary>
/// Create returns a new, empty SkiaSharp ReceiptCanvasRenderer on every call.
/// </summary>
public static class ReceiptCanvasRendererFactory
{
    public static IReceiptCanvasRenderer Create()
    {
        return new ReceiptCanvasRenderer();
    }
}
