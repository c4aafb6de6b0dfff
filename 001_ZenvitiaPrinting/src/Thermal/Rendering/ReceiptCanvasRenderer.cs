/*
 * Builds a thermal receipt as a list of deferred rows and turns it into a PNG preview or an
 * ESC/POS raster image. Each Add method stores a closure; nothing is measured until Render runs
 * every row twice, first with a null canvas to add up the total height and then on a white bitmap
 * of that height. The nested Ctx holds the paper width, the base text size and the cached shapers
 * for one render. Ctx also wraps, measures, aligns and splits mixed Arabic and Latin text into
 * runs that are drawn in visual order. Rows must return the same height in both passes, or drawing
 * runs past the bitmap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Zenvitia.Printing.Thermal.Rendering;

/// <summary>
/// SkiaSharp receipt canvas. Each Add call stores a row that is laid out and drawn only when the
/// receipt is rendered, at 576 dots wide for 80mm paper or 384 for 58mm (203 dpi printable width).
/// Text is shaped with HarfBuzz; Arabic runs use a system Arabic font and are laid out right to left.
/// </summary>
public class ReceiptCanvasRenderer : IReceiptCanvasRenderer
{
    private const int Width80mm = 576;
    private const int Width58mm = 384;
    /// <summary>
    /// Applied on both sides, so content width is 576 - 16 = 560 dots on 80mm paper and 368 on
    /// 58mm.
    /// </summary>
    private const float Margin = 8f;

    /// <summary>
    /// Static and lazy, so the font lookups run once per process and are shared by every instance
    /// and render.
    /// </summary>
    private static readonly Lazy<SKTypeface> LatinRegular = new(() => LoadLatin(SKFontStyle.Normal));
    private static readonly Lazy<SKTypeface> LatinBold = new(() => LoadLatin(SKFontStyle.Bold));
    private static readonly Lazy<SKTypeface> ArabicRegular = new(() => LoadArabic(SKFontStyle.Normal));
    private static readonly Lazy<SKTypeface> ArabicBold = new(() => LoadArabic(SKFontStyle.Bold));

    /// <summary>
    /// A stored row: draws itself at the given top (or only measures when canvas is null) and
    /// returns its height in dots.
    /// </summary>
    private delegate float Row(Ctx ctx, SKCanvas? canvas, float top);

    /// <summary>
    /// Rows run in insertion order; each row's top is the sum of the heights returned by the rows
    /// before it.
    /// </summary>
    private readonly List<Row> _rows = new();

    public void AddHeader(string title, string? subtitleArabic = null)
    {
        _rows.Add((c, cv, top) =>
        {
            // A null subtitle skips the second line, so the row height is that of the title alone.
            float h = c.DrawWrapped(cv, title, top, ReceiptAlign.Center, 1.5f, true);
            if (!string.IsNullOrWhiteSpace(subtitleArabic))
                h += c.DrawWrapped(cv, subtitleArabic, top + h, ReceiptAlign.Center, 1.1f, false);
            return h;
        });
    }

    public void AddText(string text, ReceiptAlign align = ReceiptAlign.Start, float sizeMultiplier = 1.0f, bool bold = false)
    {
        _rows.Add((c, cv, top) => c.DrawWrapped(cv, text, top, align, sizeMultiplier, bold));
    }

    /// <summary>
    /// The right text keeps its full width; the left text wraps into what is left of the line.
    /// </summary>
    public void AddPair(string left, string right, float sizeMultiplier = 1.0f, bool bold = false)
    {
        _rows.Add((c, cv, top) =>
        {
            float rightWidth = c.Measure(right, sizeMultiplier, bold);
            // With base size 24 on 80mm paper and a right text 100 dots wide, leftWidth is 560 -
            // 100 - 12 = 448. A wide right text cannot push it below the floor of 0.3 × 560 = 168,
            // so the two columns may then overlap.
            float leftWidth = Math.Max(c.ContentWidth - rightWidth - c.Size(1f) * 0.5f, c.ContentWidth * 0.3f);
            float h = c.DrawColumn(cv, c.Wrap(left, leftWidth, sizeMultiplier, bold), Margin, leftWidth, top, ReceiptAlign.Start, sizeMultiplier, bold);
            c.DrawColumn(cv, new[] { right }, Margin, c.ContentWidth, top, ReceiptAlign.End, sizeMultiplier, bold);
            // An empty or blank left text still gets one full line of height.
            return Math.Max(h, c.LineHeight(sizeMultiplier));
        });
    }

    public void AddItemRow(string name, string qty, string price, float sizeMultiplier = 1.0f, bool bold = false)
    {
        _rows.Add((c, cv, top) => c.DrawThreeColumns(cv, top, new[] { name }, new[] { qty }, new[] { price },
            0.60f, 0.16f, 0.24f, sizeMultiplier, bold));
    }

    public void AddDivider(bool thick = false, bool dashed = false)
    {
        _rows.Add((c, cv, top) =>
        {
            float stroke = thick ? 3f : 1.5f;
            // A thin rule takes 6 + 1.5 + 6 = 13.5 dots and a thick one 15. The line is drawn
            // through the vertical middle.
            float h = 6f + stroke + 6f;
            if (cv != null)
            {
                using var paint = new SKPaint { Color = SKColors.Black, StrokeWidth = stroke, Style = SKPaintStyle.Stroke, IsAntialias = false };
                if (dashed) paint.PathEffect = SKPathEffect.CreateDash(new[] { 8f, 5f }, 0f);
                float y = top + h / 2f;
                cv.DrawLine(Margin, y, Margin + c.ContentWidth, y, paint);
            }
            return h;
        });
    }

    public void AddBlank(int heightPx = 10)
    {
        // A negative height is clamped to 0, so the row adds no space instead of moving later rows
        // up.
        _rows.Add((c, cv, top) => Math.Max(heightPx, 0));
    }

    /// <summary>
    /// The label is drawn at the start of the line and the value in bold right after it.
    /// </summary>
    public void AddLeftLabeledValue(string label, string boldValue, float sizeMultiplier = 1.0f)
    {
        _rows.Add((c, cv, top) =>
        {
            float labelWidth = c.Measure(label, sizeMultiplier, false);
            float gap = c.Size(sizeMultiplier) * 0.3f;
            // At base size 24 on 80mm paper, the inline form needs label plus gap within 0.7 × 560
            // = 392 dots.
            if (labelWidth + gap > c.ContentWidth * 0.7f)
            {
                // A long label takes its own line(s); the value goes under it.
                float h = c.DrawWrapped(cv, label, top, ReceiptAlign.Start, sizeMultiplier, false);
                return h + c.DrawWrapped(cv, boldValue, top + h, ReceiptAlign.Start, sizeMultiplier, true);
            }
            // The label is not wrapped here, because the check above bounds its width.
            c.DrawColumn(cv, new[] { label }, Margin, labelWidth, top, ReceiptAlign.Start, sizeMultiplier, false);
            float valueX = Margin + labelWidth + gap;
            // The value wraps into whatever remains between the gap after the label and the right
            // margin.
            float hv = c.DrawColumn(cv, c.Wrap(boldValue, Margin + c.ContentWidth - valueX, sizeMultiplier, true),
                valueX, Margin + c.ContentWidth - valueX, top, ReceiptAlign.Start, sizeMultiplier, true);
            return Math.Max(hv, c.LineHeight(sizeMultiplier));
        });
    }

    /// <summary>
    /// Two label/value pairs side by side, each in half of the line, values in bold.
    /// </summary>
    public void AddTwoColumnPairs(string label1, string val1, string label2, string val2, float sizeMultiplier = 1.0f)
    {
        _rows.Add((c, cv, top) =>
        {
            // Each pair gets half the content width, which is 280 dots on 80mm paper.
            float half = c.ContentWidth / 2f;
            float gap = c.Size(sizeMultiplier) * 0.3f;
            float h = 0f;
            foreach (var (label, val, x) in new[] { (label1, val1, Margin), (label2, val2, Margin + half) })
            {
                // The label column is capped at 60% of the half, 168 dots at 80mm, so a longer
                // label wraps instead of squeezing its value.
                float lw = Math.Min(c.Measure(label, sizeMultiplier, false), half * 0.6f);
                float hl = c.DrawColumn(cv, c.Wrap(label, lw, sizeMultiplier, false), x, lw, top, ReceiptAlign.Start, sizeMultiplier, false);
                // With a 168-dot label and gap 7.2 at size 24, the value gets 280 - 168 - 14.4 =
                // 97.6 dots.
                float vw = half - lw - gap * 2f;
                float hv = c.DrawColumn(cv, c.Wrap(val, vw, sizeMultiplier, true), x + lw + gap, vw, top, ReceiptAlign.Start, sizeMultiplier, true);
                h = Math.Max(h, Math.Max(hl, hv));
            }
            return h;
        });
    }

    /// <summary>
    /// Bold column titles; "\r\n" in a title starts a second line (e.g. English over Arabic). A
    /// column with ratio 0 is not drawn.
    /// </summary>
    public void Add3ColumnHeader(string col1, string col2, string col3, float col1Ratio = 0.67f, float col2Ratio = 0.11f, float col3Ratio = 0.22f)
    {
        // Only the first column is wrapped by DrawThreeColumns; the second and third get their
        // split lines unwrapped.
        _rows.Add((c, cv, top) => c.DrawThreeColumns(cv, top, Ctx.SplitLines(col1), Ctx.SplitLines(col2), Ctx.SplitLines(col3),
            col1Ratio, col2Ratio, col3Ratio, 1.0f, true));
    }

    /// <summary>
    /// Name, qty and price on the first line; modifiers and remarks follow indented in the name
    /// column in a smaller size.
    /// </summary>
    public void AddEnglishItemRow(string name, string qty, string price, IEnumerable<string>? modifiers = null, string? remarks = null, float col1Ratio = 0.60f, float col2Ratio = 0.16f, float col3Ratio = 0.24f)
    {
        // The blank-modifier filter runs once when the row is added, not on each pass.
        var mods = modifiers?.Where(m => !string.IsNullOrWhiteSpace(m)).ToList() ?? new List<string>();
        _rows.Add((c, cv, top) =>
        {
            float h = c.DrawThreeColumns(cv, top, new[] { name }, new[] { qty }, new[] { price }, col1Ratio, col2Ratio, col3Ratio, 1.0f, false);
            h += c.DrawIndented(cv, mods, remarks, top + h, col1Ratio);
            // The 2 extra dots separate this item from the next row.
            return h + 2f;
        });
    }

    /// <summary>
    /// Primary-language name with qty and price, the secondary-language name under it, then the
    /// modifiers of both languages and the remarks; a dashed separator closes the row when asked.
    /// </summary>
    public void AddBilingualItemRow(
        string namePl,
        string nameSl,
        string qty,
        string price,
        string? remarks = null,
        IEnumerable<string>? modifiersPl = null,
        IEnumerable<string>? modifiersSl = null,
        float col1Ratio = 0.67f, float col2Ratio = 0.11f, float col3Ratio = 0.22f,
        bool drawSeparator = true)
    {
        // Primary-language modifiers come first, then secondary ones, after blanks are dropped.
        var mods = (modifiersPl ?? Enumerable.Empty<string>()).Concat(modifiersSl ?? Enumerable.Empty<string>())
            .Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
        _rows.Add((c, cv, top) =>
        {
            float h = c.DrawThreeColumns(cv, top, new[] { namePl }, new[] { qty }, new[] { price }, col1Ratio, col2Ratio, col3Ratio, 1.0f, true);
            // The secondary name line is skipped when it is blank or exactly equal (ordinal) to
            // the primary name.
            if (!string.IsNullOrWhiteSpace(nameSl) && !string.Equals(nameSl, namePl, StringComparison.Ordinal))
            {
                float w1 = c.ContentWidth * col1Ratio;
                h += c.DrawColumn(cv, c.Wrap(nameSl, w1, 1.0f, false), Margin, w1, top + h, ReceiptAlign.Start, 1.0f, false);
            }
            h += c.DrawIndented(cv, mods, remarks, top + h, col1Ratio);
            if (drawSeparator)
            {
                if (cv != null)
                {
                    using var paint = new SKPaint { Color = SKColors.Black, StrokeWidth = 1f, Style = SKPaintStyle.Stroke, PathEffect = SKPathEffect.CreateDash(new[] { 4f, 4f }, 0f) };
                    // The dashed line sits 5 dots below the content, in the middle of the 10 dots
                    // added below.
                    cv.DrawLine(Margin, top + h + 5f, Margin + c.ContentWidth, top + h + 5f, paint);
                }
                h += 10f;
            }
            return h + 2f;
        });
    }

    public void AddBoxedTotal(string label, string amount, float sizeMultiplier = 1.15f)
    {
        _rows.Add((c, cv, top) =>
        {
            const float pad = 6f;
            float amountWidth = c.Measure(amount, sizeMultiplier, true);
            // The label gets the inner width minus the amount and half a text size. With 560 dots,
            // size 27.6 and a 120-dot amount, that is 560 - 12 - 120 - 13.8 = 414.2.
            float labelWidth = c.ContentWidth - 2 * pad - amountWidth - c.Size(sizeMultiplier) * 0.5f;
            float inner = c.DrawColumn(cv, c.Wrap(label, labelWidth, sizeMultiplier, true), Margin + pad, labelWidth, top + pad, ReceiptAlign.Start, sizeMultiplier, true);
            c.DrawColumn(cv, new[] { amount }, Margin + pad, c.ContentWidth - 2 * pad, top + pad, ReceiptAlign.End, sizeMultiplier, true);
            // The height comes from the wrapped label alone; the amount is a single line aligned
            // to the end.
            float h = inner + 2 * pad;
            if (cv != null)
            {
                using var paint = new SKPaint { Color = SKColors.Black, StrokeWidth = 2f, Style = SKPaintStyle.Stroke };
                // The frame is inset by 1 dot so the 2-dot stroke stays inside the row and the
                // content width.
                cv.DrawRect(Margin + 1f, top + 1f, c.ContentWidth - 2f, h - 2f, paint);
            }
            return h;
        });
    }

    public void Add3PartFooter(string left, string center, string right, float sizeMultiplier = 0.8f)
    {
        _rows.Add((c, cv, top) =>
        {
            // All three texts span the full width and differ only in alignment, so long texts can
            // overlap. The row height is the largest of the three.
            float h = c.DrawColumn(cv, new[] { left }, Margin, c.ContentWidth, top, ReceiptAlign.Start, sizeMultiplier, false);
            h = Math.Max(h, c.DrawColumn(cv, new[] { center }, Margin, c.ContentWidth, top, ReceiptAlign.Center, sizeMultiplier, false));
            return Math.Max(h, c.DrawColumn(cv, new[] { right }, Margin, c.ContentWidth, top, ReceiptAlign.End, sizeMultiplier, false));
        });
    }

    /// <summary>
    /// GS v 0 (1D 76 30 00), then width in bytes and height in dots as little-endian words, then
    /// one bit per dot, most significant bit leftmost, set for black.
    /// </summary>
    public byte[] RenderToEscPosRaster(bool is80mm = true)
    {
        using var bitmap = Render(is80mm);
        // Rounded up to whole bytes, so 576 dots give 72 bytes per row and 384 give 48.
        int widthBytes = (bitmap.Width + 7) / 8;
        int height = bitmap.Height;
        var result = new byte[8 + widthBytes * height];
        result[0] = 0x1D; result[1] = 0x76; result[2] = 0x30; result[3] = 0x00;
        // Width and height are written as low byte, then high byte.
        result[4] = (byte)(widthBytes & 0xFF); result[5] = (byte)(widthBytes >> 8);
        result[6] = (byte)(height & 0xFF); result[7] = (byte)(height >> 8);

        var pixels = bitmap.GetPixelSpan();
        // Indexing uses RowBytes, which can exceed Width × 4.
        int rowBytes = bitmap.RowBytes;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < bitmap.Width; x++)
            {
                // Rgba8888: a dot prints when its luminance is below half.
                int i = y * rowBytes + x * 4;
                // Rec. 601 luma weights in integer arithmetic; pure black gives 0 and white gives
                // 255.
                int lum = (pixels[i] * 299 + pixels[i + 1] * 587 + pixels[i + 2] * 114) / 1000;
                if (lum < 128)
                    result[8 + y * widthBytes + x / 8] |= (byte)(0x80 >> (x % 8));
            }
        }
        return result;
    }

    public void SavePreviewImage(string filePath, bool is80mm = true)
    {
        using var bitmap = Render(is80mm);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Create(filePath);
        data.SaveTo(stream);
    }

    private SKBitmap Render(bool is80mm)
    {
        // Base text size is 24 on 80mm paper and 20 on 58mm. The Ctx and its shapers are disposed
        // once the bitmap is done.
        using var ctx = new Ctx(is80mm ? Width80mm : Width58mm, is80mm ? 24f : 20f);
        float height = 0f;
        // This is the measuring pass: a null canvas makes every row compute its height without
        // drawing.
        foreach (var row in _rows) height += row(ctx, null, height);

        // Fractional heights round up, and an empty receipt still gets a bitmap one dot high.
        var bitmap = new SKBitmap(new SKImageInfo(ctx.PaperWidth, Math.Max(1, (int)Math.Ceiling(height)), SKColorType.Rgba8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        float y = 0f;
        // This is the drawing pass; it reuses the same Ctx so widths and wraps match the measuring
        // pass.
        foreach (var row in _rows) y += row(ctx, canvas, y);
        canvas.Flush();
        return bitmap;
    }

    /// <summary>
    /// Each family is tried in turn, then the platform default for the style, then SkiaSharp's
    /// default typeface.
    /// </summary>
    private static SKTypeface LoadLatin(SKFontStyle style) =>
        SKFontManager.Default.MatchFamily("Noto Sans", style)
        ?? SKFontManager.Default.MatchFamily("DejaVu Sans", style)
        ?? SKTypeface.FromFamilyName(null, style)
        ?? SKTypeface.Default;

    /// <summary>
    /// When no Arabic family matches, it asks for any font that covers an Arabic character. Failing
    /// that, it falls back to the Latin typeface of the same style.
    /// </summary>
    private static SKTypeface LoadArabic(SKFontStyle style) =>
        SKFontManager.Default.MatchFamily("Noto Sans Arabic", style)
        ?? SKFontManager.Default.MatchFamily("Noto Naskh Arabic", style)
        ?? SKFontManager.Default.MatchCharacter(null, style, null, '\u0639')
        ?? (style == SKFontStyle.Normal ? LatinRegular.Value : LatinBold.Value);

    /// <summary>
    /// Layout state of one render: paper width, base text size and one HarfBuzz shaper per
    /// typeface.
    /// </summary>
    private sealed class Ctx : IDisposable
    {
        /// <summary>
        /// Keyed by typeface, so each typeface is shaped by one shaper for the whole render.
        /// </summary>
        private readonly Dictionary<SKTypeface, SKShaper> _shapers = new();
        private readonly float _baseSize;

        public Ctx(int paperWidth, float baseSize)
        {
            PaperWidth = paperWidth;
            _baseSize = baseSize;
        }

        public int PaperWidth { get; }
        public float ContentWidth => PaperWidth - 2 * Margin;
        public float Size(float multiplier) => _baseSize * multiplier;
        /// <summary>
        /// At size 24 this is ceil(34.8) = 35 dots per line; at 20 it is 29.
        /// </summary>
        public float LineHeight(float multiplier) => (float)Math.Ceiling(Size(multiplier) * 1.45f);

        /// <summary>
        /// Every line-break form splits, and empty lines are kept, so "a\n\nb" gives three lines.
        /// </summary>
        public static string[] SplitLines(string? text) =>
            (text ?? string.Empty).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);

        public float Measure(string text, float multiplier, bool bold)
        {
            // The typeface given here is replaced per run below; only the size matters.
            using var font = new SKFont(LatinRegular.Value, Size(multiplier));
            float w = 0f;
            // The width is the sum of the shaped widths of the runs. It matches what DrawLine
            // advances by, so alignment and wrapping agree with drawing.
            foreach (var (run, typeface) in VisualRuns(text, bold))
            {
                font.Typeface = typeface;
                w += Shaper(typeface).Shape(run, font).Width;
            }
            return w;
        }

        /// <summary>
        /// Greedy word wrap of each line of the text to the width; a single word wider than the
        /// width stays whole on its own line.
        /// </summary>
        public List<string> Wrap(string text, float width, float multiplier, bool bold)
        {
            var lines = new List<string>();
            foreach (var line in SplitLines(text))
            {
                // Each input line is measured whole first, so short lines skip word splitting.
                if (Measure(line, multiplier, bold) <= width)
                {
                    // A line that fits is kept as given, leading spaces included.
                    lines.Add(line);
                    continue;
                }
                var current = string.Empty;
                // Splits only on single spaces; repeated spaces yield empty words that are joined
                // back with spaces.
                foreach (var word in line.Split(' '))
                {
                    var candidate = current.Length == 0 ? word : current + " " + word;
                    // A candidate is only rejected when the line already holds a word, so an
                    // overlong word is still placed.
                    if (current.Length > 0 && Measure(candidate, multiplier, bold) > width)
                    {
                        lines.Add(current);
                        current = word;
                    }
                    else current = candidate;
                }
                // The last line is always added, so an empty input line stays as one empty line.
                lines.Add(current);
            }
            return lines;
        }

        public float DrawWrapped(SKCanvas? canvas, string text, float top, ReceiptAlign align, float multiplier, bool bold) =>
            DrawColumn(canvas, Wrap(text, ContentWidth, multiplier, bold), Margin, ContentWidth, top, align, multiplier, bold);

        /// <summary>
        /// Draws the lines one under another inside [x, x + width], aligned, and returns their
        /// height.
        /// </summary>
        public float DrawColumn(SKCanvas? canvas, IEnumerable<string> lines, float x, float width, float top, ReceiptAlign align, float multiplier, bool bold)
        {
            float lineHeight = LineHeight(multiplier);
            float y = top;
            foreach (var line in lines)
            {
                // Empty lines are not drawn but still advance by a full line height. The measuring
                // pass skips Measure entirely.
                if (canvas != null && line.Length > 0)
                {
                    float w = Measure(line, multiplier, bold);
                    float left = align switch
                    {
                        ReceiptAlign.Center => x + (width - w) / 2f,
                        ReceiptAlign.End => x + width - w,
                        _ => x
                    };
                    // The baseline is 1.1 text sizes below the line top, which is 26.4 dots at
                    // size 24 within a 35-dot line.
                    DrawLine(canvas, line, left, y + Size(multiplier) * 1.1f, multiplier, bold);
                }
                y += lineHeight;
            }
            // The height is the line count times the line height, and 0 for no lines.
            return y - top;
        }

        /// <summary>
        /// Name wraps in the first column (start), qty is centred in the second, price sits at the
        /// end of the third; the tallest column gives the height.
        /// </summary>
        public float DrawThreeColumns(SKCanvas? canvas, float top, IEnumerable<string> col1, IEnumerable<string> col2, IEnumerable<string> col3,
            float r1, float r2, float r3, float multiplier, bool bold)
        {
            float w1 = ContentWidth * r1, w2 = ContentWidth * r2, w3 = ContentWidth * r3;
            float gap = Size(multiplier) * 0.3f;
            // The first column wraps to its width minus one gap, leaving room before the quantity
            // column.
            float h = DrawColumn(canvas, col1.SelectMany(t => Wrap(t, w1 - gap, multiplier, bold)), Margin, w1 - gap, top, ReceiptAlign.Start, multiplier, bold);
            // A zero or negative ratio leaves that column out of both drawing and height.
            if (w2 > 0f)
                h = Math.Max(h, DrawColumn(canvas, col2, Margin + w1, w2, top, ReceiptAlign.Center, multiplier, bold));
            if (w3 > 0f)
                h = Math.Max(h, DrawColumn(canvas, col3, Margin + w1 + w2, w3, top, ReceiptAlign.End, multiplier, bold));
            return h;
        }

        public float DrawIndented(SKCanvas? canvas, IReadOnlyList<string> modifiers, string? remarks, float top, float r1)
        {
            const float small = 0.85f;
            // The indent equals one base text size, 24 dots on 80mm paper.
            float indent = Size(1f);
            float w = ContentWidth * r1 - indent;
            // At multiplier 0.85 with base 24, text is 20.4 and lines ceil(29.58) = 30 dots high.
            var lines = modifiers.SelectMany(m => Wrap(m.Trim(), w, small, false)).ToList();
            // Remarks come after the modifiers; blank remarks add nothing.
            if (!string.IsNullOrWhiteSpace(remarks)) lines.AddRange(Wrap(remarks.Trim(), w, small, false));
            return DrawColumn(canvas, lines, Margin + indent, w, top, ReceiptAlign.Start, small, false);
        }

        private void DrawLine(SKCanvas canvas, string text, float x, float baseline, float multiplier, bool bold)
        {
            using var font = new SKFont(LatinRegular.Value, Size(multiplier)) { Edging = SKFontEdging.Antialias };
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            foreach (var (run, typeface) in VisualRuns(text, bold))
            {
                font.Typeface = typeface;
                var shaper = Shaper(typeface);
                canvas.DrawShapedText(shaper, run, x, baseline, SKTextAlign.Left, font, paint);
                // Runs are placed left to right, each starting where the previous shaped run
                // ended.
                x += shaper.Shape(run, font).Width;
            }
        }

        private SKShaper Shaper(SKTypeface typeface)
        {
            if (!_shapers.TryGetValue(typeface, out var shaper))
                _shapers[typeface] = shaper = new SKShaper(typeface);
            return shaper;
        }

        /// <summary>
        /// Splits a line into runs in left-to-right drawing order, each with its typeface. Arabic
        /// letters are right-to-left and every other letter or digit left-to-right; spaces and
        /// punctuation take the direction of both neighbours when they agree, else the line's,
        /// which is that of its first letter. A line that starts right-to-left has its runs
        /// reversed; HarfBuzz orders the glyphs inside each run.
        /// </summary>
        private static List<(string Text, SKTypeface Typeface)> VisualRuns(string text, bool bold)
        {
            var result = new List<(string, SKTypeface)>();
            if (text.Length == 0) return result;
            var latin = bold ? LatinBold.Value : LatinRegular.Value;
            var arabic = bold ? ArabicBold.Value : ArabicRegular.Value;

            var dir = new int[text.Length]; // 1 right-to-left, 0 left-to-right, -1 neutral
            for (int i = 0; i < text.Length; i++)
                dir[i] = IsArabicLetter(text[i]) ? 1 : char.IsLetterOrDigit(text[i]) ? 0 : -1;
            // If there are no letters or digits, the line counts as left to right.
            int firstStrong = Array.FindIndex(dir, d => d >= 0);
            int baseDir = firstStrong >= 0 ? dir[firstStrong] : 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (dir[i] >= 0) continue;
                // p and n find the nearest strong characters on either side of this neutral span;
                // a line end counts as the base direction.
                int p = i - 1; while (p >= 0 && dir[p] < 0) p--;
                int n = i + 1; while (n < text.Length && dir[n] < 0) n++;
                int before = p >= 0 ? dir[p] : baseDir;
                int after = n < text.Length ? dir[n] : baseDir;
                // In "abc - عربي" the span " - " sits between LTR and RTL, so it takes the base
                // direction, LTR here.
                int resolved = before == after ? before : baseDir;
                for (int k = i; k < n; k++) dir[k] = resolved;
                // The whole neutral span was resolved at once, so the loop resumes after it.
                i = n - 1;
            }

            var runs = new List<List<(string, SKTypeface)>>();
            int start = 0;
            // The loop goes up to text.Length so the final run is flushed.
            for (int i = 1; i <= text.Length; i++)
            {
                if (i < text.Length && dir[i] == dir[start]) continue;
                bool rtl = dir[start] == 1;
                var pieces = new List<(string, SKTypeface)>();
                int pieceStart = start;
                SKTypeface? current = null;
                for (int k = start; k < i; k++)
                {
                    var tf = PickTypeface(text[k], rtl, latin, arabic);
                    // Within one direction run, a new piece starts wherever the chosen typeface
                    // changes.
                    if (current != null && tf != current)
                    {
                        pieces.Add((text.Substring(pieceStart, k - pieceStart), current));
                        pieceStart = k;
                    }
                    current = tf;
                }
                // current is set because every run holds at least one character.
                pieces.Add((text.Substring(pieceStart, i - pieceStart), current!));
                // RTL pieces are reversed so they appear right to left; HarfBuzz orders the glyphs
                // inside each piece.
                if (rtl) pieces.Reverse();
                runs.Add(pieces);
                start = i;
            }
            // An RTL line reverses the order of its runs, so its first run ends up rightmost.
            if (baseDir == 1) runs.Reverse();
            foreach (var pieces in runs) result.AddRange(pieces);
            return result;
        }

        private static SKTypeface PickTypeface(char ch, bool rtl, SKTypeface latin, SKTypeface arabic)
        {
            if (IsArabicLetter(ch)) return arabic;
            // In an RTL run, neutrals and digits use the Arabic face when it has them, which keeps
            // the run in one typeface.
            if (rtl && HasGlyph(arabic, ch)) return arabic;
            // Otherwise Latin is preferred, and it is also used when neither face has the glyph.
            if (HasGlyph(latin, ch) || !HasGlyph(arabic, ch)) return latin;
            return arabic;
        }

        private static bool HasGlyph(SKTypeface typeface, char ch)
        {
            // A font is created and disposed for each character checked.
            using var font = new SKFont(typeface);
            return font.ContainsGlyph(ch);
        }

        /// <summary>
        /// Arabic-Indic and extended digits are excluded here, so they count as left-to-right
        /// digits.
        /// </summary>
        private static bool IsArabicLetter(char c) =>
            (c >= '\u0600' && c <= '\u06FF' && !(c >= '\u0660' && c <= '\u0669') && !(c >= '\u06F0' && c <= '\u06F9'))
            || (c >= '\u0750' && c <= '\u077F') || (c >= '\u08A0' && c <= '\u08FF')
            || (c >= '\uFB50' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFC');

        public void Dispose()
        {
            // Disposes every shaper created during this render; the typefaces are static and stay
            // alive.
            foreach (var shaper in _shapers.Values) shaper.Dispose();
        }
    }
}
