// Stand-in for SQL Server: reads client messages (LOGIN7 fields, ALL_HEADERS, SQL text and the typed
// RPC parameters of sp_executesql) as MS-TDS lays them out.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn.Tds;

internal sealed class TdsReader(byte[] data)
{
    private int _pos;

    public bool End => _pos >= data.Length;
    public void Seek(int position) => _pos = position;
    public byte Peek() => data[_pos];
    public byte U8() => data[_pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(_pos)); _pos += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(_pos)); _pos += 4; return v; }
    public uint U32() => (uint)I32();
    public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(_pos)); _pos += 8; return v; }
    public byte[] Bytes(int n) { var v = data.AsSpan(_pos, n).ToArray(); _pos += n; return v; }
    public string UnicodeChars(int chars) { var v = Encoding.Unicode.GetString(data, _pos, chars * 2); _pos += chars * 2; return v; }
    public string UnicodeRest() => UnicodeChars((data.Length - _pos) / 2);

    /// <summary>ALL_HEADERS (transaction descriptor, notifications, trace activity): the descriptor is
    /// the one this server handed out, so nothing in it is needed here.</summary>
    public void SkipAllHeaders()
    {
        if (data.Length - _pos < 4) return;
        int total = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(_pos));
        _pos += total;
    }

    /// <summary>One RPC parameter: name, status flags, TYPE_INFO and value.</summary>
    public SqlParam Param()
    {
        string name = UnicodeChars(U8());
        bool output = (U8() & 0x01) != 0;
        byte type = U8();
        switch (type)
        {
            case 0x1F: return new SqlParam(name, TSqlType.NVarChar, null, IsOutput: output); // NULLTYPE
            case 0x30: return new SqlParam(name, TSqlType.TinyInt, U8(), IsOutput: output);
            case 0x32: return new SqlParam(name, TSqlType.Bit, U8() != 0, IsOutput: output);
            case 0x34: return new SqlParam(name, TSqlType.SmallInt, (short)U16(), IsOutput: output);
            case 0x38: return new SqlParam(name, TSqlType.Int, I32(), IsOutput: output);
            case 0x7F: return new SqlParam(name, TSqlType.BigInt, I64(), IsOutput: output);
            case 0x3B: return new SqlParam(name, TSqlType.Real, BitConverter.Int32BitsToSingle(I32()), IsOutput: output);
            case 0x3E: return new SqlParam(name, TSqlType.Float, BitConverter.Int64BitsToDouble(I64()), IsOutput: output);
            case 0x3C: return new SqlParam(name, TSqlType.Money, Money(8), IsOutput: output);
            case 0x7A: return new SqlParam(name, TSqlType.Money, Money(4), IsOutput: output);
            case 0x3D: return new SqlParam(name, TSqlType.DateTime, DateTimeValue(8), IsOutput: output);
            case 0x3A: return new SqlParam(name, TSqlType.DateTime, DateTimeValue(4), IsOutput: output);
            case 0x26: // INTN
            {
                int size = U8(), len = U8();
                var t = size switch { 1 => TSqlType.TinyInt, 2 => TSqlType.SmallInt, 4 => TSqlType.Int, _ => TSqlType.BigInt };
                object? v = len switch { 0 => null, 1 => U8(), 2 => (short)U16(), 4 => I32(), _ => I64() };
                return new SqlParam(name, t, v, IsOutput: output);
            }
            case 0x68: { U8(); int len = U8(); return new SqlParam(name, TSqlType.Bit, len == 0 ? null : U8() != 0, IsOutput: output); }
            case 0x6D: // FLTN
            {
                int size = U8(), len = U8();
                object? v = len switch { 0 => null, 4 => BitConverter.Int32BitsToSingle(I32()), _ => BitConverter.Int64BitsToDouble(I64()) };
                return new SqlParam(name, size == 4 ? TSqlType.Real : TSqlType.Float, v, IsOutput: output);
            }
            case 0x6E: { U8(); int len = U8(); return new SqlParam(name, TSqlType.Money, len == 0 ? null : Money(len), IsOutput: output); }
            case 0x6F: { U8(); int len = U8(); return new SqlParam(name, TSqlType.DateTime, len == 0 ? null : DateTimeValue(len), IsOutput: output); }
            case 0x24: { U8(); int len = U8(); return new SqlParam(name, TSqlType.UniqueIdentifier, len == 0 ? null : new Guid(Bytes(16)), IsOutput: output); }
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN
            {
                U8();
                byte precision = U8(), scale = U8();
                int len = U8();
                return new SqlParam(name, TSqlType.Decimal, len == 0 ? null : DecimalValue(len, scale), 0, precision, scale, output);
            }
            case 0x28: // DATEN
            {
                int len = U8();
                return new SqlParam(name, TSqlType.Date, len == 0 ? null : DateTime.MinValue.AddDays(UInt(3)), IsOutput: output);
            }
            case 0x29: // TIMEN
            {
                byte scale = U8();
                int len = U8();
                return new SqlParam(name, TSqlType.Time, len == 0 ? null : new TimeSpan(TimeTicks(len, scale)), 0, 0, scale, output);
            }
            case 0x2A: // DATETIME2N
            {
                byte scale = U8();
                int len = U8();
                object? v = null;
                if (len != 0)
                {
                    long ticks = TimeTicks(len - 3, scale);
                    v = new DateTime(UInt(3) * TimeSpan.TicksPerDay + ticks);
                }
                return new SqlParam(name, TSqlType.DateTime2, v, 0, 0, scale, output);
            }
            case 0xE7: case 0xEF: // NVARCHAR, NCHAR
            case 0xA7: case 0xAF: // BIGVARCHAR, BIGCHAR
            {
                bool unicode = type is 0xE7 or 0xEF;
                int max = U16();
                Bytes(5); // collation
                var raw = max == 0xFFFF ? Plp() : ShortBytes();
                object? v = raw == null ? null : unicode ? Encoding.Unicode.GetString(raw) : TokenWriter.Ansi.GetString(raw);
                var t = unicode ? (max == 0xFFFF ? TSqlType.NVarCharMax : TSqlType.NVarChar) : (max == 0xFFFF ? TSqlType.VarCharMax : TSqlType.VarChar);
                return new SqlParam(name, t, v, max == 0xFFFF ? 0 : unicode ? max / 2 : max, IsOutput: output);
            }
            case 0xA5: case 0xAD: // BIGVARBINARY, BIGBINARY
            {
                int max = U16();
                return new SqlParam(name, TSqlType.VarBinary, max == 0xFFFF ? Plp() : ShortBytes(), max == 0xFFFF ? 0 : max, IsOutput: output);
            }
            case 0x63: case 0x23: case 0x22: // NTEXT, TEXT, IMAGE (sp_executesql's long statement comes as NTEXT)
            {
                U32();
                if (type != 0x22) Bytes(5);
                int len = I32();
                byte[]? raw = len < 0 ? null : Bytes(len);
                object? v = raw == null || type == 0x22 ? raw : type == 0x63 ? Encoding.Unicode.GetString(raw) : TokenWriter.Ansi.GetString(raw);
                var t = type switch { 0x63 => TSqlType.NVarCharMax, 0x23 => TSqlType.VarCharMax, _ => TSqlType.VarBinary };
                return new SqlParam(name, t, v, IsOutput: output);
            }
            default:
                throw new NotSupportedException($"parameter {name}: TDS type 0x{type:X2} is not supported by the stand-in");
        }
    }

    private byte[]? ShortBytes()
    {
        int len = U16();
        return len == 0xFFFF ? null : Bytes(len);
    }

    private byte[]? Plp()
    {
        long total = I64();
        if (total == -1) return null;
        var buffer = new MemoryStream();
        for (int chunk = I32(); chunk != 0; chunk = I32()) buffer.Write(Bytes(chunk));
        return buffer.ToArray();
    }

    private long UInt(int bytes)
    {
        long v = 0;
        for (int i = 0; i < bytes; i++) v |= (long)U8() << (8 * i);
        return v;
    }

    private long TimeTicks(int bytes, byte scale)
    {
        long v = UInt(bytes);
        for (int s = scale; s < 7; s++) v *= 10;
        return v;
    }

    private decimal Money(int len)
    {
        if (len == 4) return I32() / 10000m;
        long high = I32(), low = U32();
        return ((high << 32) | low) / 10000m;
    }

    private DateTime DateTimeValue(int len)
    {
        if (len == 4) return new DateTime(1900, 1, 1).AddDays(U16()).AddMinutes(U16());
        int days = I32();
        uint ticks300 = U32();
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds((long)(ticks300 / 0.3 + 0.5));
    }

    private decimal DecimalValue(int len, byte scale)
    {
        bool positive = U8() == 1;
        var magnitude = new BigInteger(Bytes(len - 1), isUnsigned: true);
        if (magnitude.GetBitLength() > 96 || scale > 28) throw new OverflowException("decimal parameter out of range");
        var bits = new byte[12];
        magnitude.TryWriteBytes(bits, out _, isUnsigned: true);
        return new decimal(BitConverter.ToInt32(bits, 0), BitConverter.ToInt32(bits, 4), BitConverter.ToInt32(bits, 8), !positive, scale);
    }
}
