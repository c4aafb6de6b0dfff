/*
 * Accumulates an ESC/POS command stream in memory through chainable calls, then returns it as one
 * byte array. Each call appends raw control bytes or text encoded with the code page chosen in the
 * constructor. Formatting commands change printer state for everything that follows until another
 * command resets it, so call order matters. Build copies the buffer without clearing it, so later
 * calls keep extending the same stream.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Zenvitia.Printing.Thermal.EscPos;

public class EscPosBuilder
{
    private readonly List<byte> _buffer = new();
    private readonly Encoding _encoding;

    public EscPosBuilder()
    {
        // The code page provider must be registered before GetEncoding can resolve windows-1256 on
        // .NET Core. If that lookup still fails, text falls back to UTF-8, which a printer set to
        // a single-byte code page will print as wrong characters.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try { _encoding = Encoding.GetEncoding("windows-1256"); }
        catch { _encoding = Encoding.UTF8; }
    }

    public EscPosBuilder Initialize() { _buffer.AddRange(new byte[] { 0x1B, 0x40 }); return this; }
    public EscPosBuilder AlignLeft() { _buffer.AddRange(new byte[] { 0x1B, 0x61, 0x00 }); return this; }
    public EscPosBuilder AlignCenter() { _buffer.AddRange(new byte[] { 0x1B, 0x61, 0x01 }); return this; }
    public EscPosBuilder AlignRight() { _buffer.AddRange(new byte[] { 0x1B, 0x61, 0x02 }); return this; }
    public EscPosBuilder Bold(bool on) { _buffer.AddRange(new byte[] { 0x1B, 0x45, (byte)(on ? 1 : 0) }); return this; }
    public EscPosBuilder Underline(bool on) { _buffer.AddRange(new byte[] { 0x1B, 0x2D, (byte)(on ? 1 : 0) }); return this; }

    public EscPosBuilder TextSize(int width = 1, int height = 1)
    {
        // Sizes are 1-based multipliers clamped to 1..8 and packed into the GS ! byte with width
        // in the high nibble. For example, width 2 and height 3 give w=1 and h=2, so the byte is
        // 0x12.
        int w = Math.Clamp(width - 1, 0, 7);
        int h = Math.Clamp(height - 1, 0, 7);
        byte size = (byte)((w << 4) | h);
        _buffer.AddRange(new byte[] { 0x1D, 0x21, size });
        return this;
    }

    public EscPosBuilder NormalText() { Bold(false); Underline(false); TextSize(1, 1); return this; }

    public EscPosBuilder Feed(int lines = 1)
    {
        for (int i = 0; i < lines; i++) _buffer.Add(0x0A);
        return this;
    }

    public EscPosBuilder Text(string text)
    {
        if (!string.IsNullOrEmpty(text))
            _buffer.AddRange(_encoding.GetBytes(text));
        return this;
    }

    public EscPosBuilder Line(string text = "")
    {
        if (!string.IsNullOrEmpty(text))
            _buffer.AddRange(_encoding.GetBytes(text));
        _buffer.Add(0x0A);
        return this;
    }

    public EscPosBuilder Separator(char c = '-', int width = 48)
    {
        // Width counts characters, and windows-1256 gives one byte per character, so the default
        // 48 matches a full line on an 80 mm printer's standard font.
        _buffer.AddRange(_encoding.GetBytes(new string(c, width)));
        _buffer.Add(0x0A);
        return this;
    }

    public EscPosBuilder Row(string left, string right, int width = 48)
    {
        // Padding is measured in string characters. "Total" and "12.50" at width 48 get 38 spaces
        // between them. If the two texts together exceed 47 characters, one space is kept and the
        // row is cut to width, which trims the right-hand text.
        int spaces = width - (left.Length + right.Length);
        if (spaces < 1) spaces = 1;
        string row = left + new string(' ', spaces) + right;
        if (row.Length > width) row = row.Substring(0, width);
        Line(row);
        return this;
    }

    public EscPosBuilder Row3(string col1, string col2, string col3, int width = 48)
    {
        // Column widths are truncated fractions. At width 48 they are 26, 7 and 15, and the last
        // column absorbs the rounding. The first column is left-aligned; the other two are
        // right-aligned by padding, and any longer value is cut to its column.
        int c1 = (int)(width * 0.55);
        int c2 = (int)(width * 0.15);
        int c3 = width - (c1 + c2);

        string s1 = col1.Length > c1 ? col1.Substring(0, c1) : col1.PadRight(c1);
        string s2 = col2.Length > c2 ? col2.Substring(0, c2) : col2.PadLeft(c2);
        string s3 = col3.Length > c3 ? col3.Substring(0, c3) : col3.PadLeft(c3);

        Line(s1 + s2 + s3);
        return this;
    }

    public EscPosBuilder Cut(bool partial = false)
    {
        // GS V with 0x41 means full cut and 0x42 means partial cut; the trailing 0x00 is the feed
        // amount before cutting.
        _buffer.AddRange(new byte[] { 0x1D, 0x56, (byte)(partial ? 0x42 : 0x41), 0x00 });
        return this;
    }

    public EscPosBuilder KickDrawer(int pin = 0)
    {
        // Any pin value other than 1 selects pin 0. The last two bytes are the on and off pulse
        // times.
        _buffer.AddRange(new byte[] { 0x1B, 0x70, (byte)(pin == 1 ? 1 : 0), 0x19, 0xFA });
        return this;
    }

    public EscPosBuilder Beep(int count = 2, int duration = 2)
    {
        _buffer.AddRange(new byte[] { 0x1B, 0x42, (byte)Math.Clamp(count, 1, 9), (byte)Math.Clamp(duration, 1, 9) });
        return this;
    }

    public EscPosBuilder AddRawBytes(byte[] bytes)
    {
        if (bytes != null && bytes.Length > 0)
            _buffer.AddRange(bytes);
        return this;
    }

    public EscPosBuilder AddRasterImage(byte[] rasterBytes)
    {
        // Center alignment stays in effect after the image, so text added next is also centered
        // unless another alignment call follows.
        AlignCenter();
        AddRawBytes(rasterBytes);
        return this;
    }

    public byte[] Build() => _buffer.ToArray();
}
