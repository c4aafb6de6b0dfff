// Stand-in for SQL Server: the T-SQL types it knows, how each is kept in PostgreSQL, and the value
// conversions between the two.
using System.Globalization;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>A declared T-SQL type: its wire type, the PostgreSQL type that keeps it, and its T-SQL spelling.</summary>
public sealed record TypeSpec(TSqlType Type, string Pg, string Decl, int Length = 0, byte Precision = 0, byte Scale = 0)
{
    public static readonly TypeSpec Int = new(TSqlType.Int, "integer", "int");
    public static readonly TypeSpec BigInt = new(TSqlType.BigInt, "bigint", "bigint");
    public static readonly TypeSpec Bit = new(TSqlType.Bit, "smallint", "bit");
    /// <summary>
    /// timestamp(3) keeps whole milliseconds, whereas SQL Server datetime rounds to steps of .000,
    /// .003 or .007 seconds, so stored times can differ in the last digit.
    /// </summary>
    public static readonly TypeSpec DateTime = new(TSqlType.DateTime, "timestamp(3)", "datetime");
    public static readonly TypeSpec DateTime2 = new(TSqlType.DateTime2, "timestamp", "datetime2");
    public static readonly TypeSpec NVarCharMax = new(TSqlType.NVarCharMax, "text", "nvarchar(max)");
    public static TypeSpec NVarChar(int n) => new(TSqlType.NVarChar, $"varchar({n})", $"nvarchar({n})", n);

    /// <summary>Parses a T-SQL type name with its arguments, e.g. ("nvarchar", ["255"]) or ("decimal", ["18","3"]).</summary>
    public static TypeSpec Parse(string name, IReadOnlyList<string> args)
    {
        string n = name.ToLowerInvariant();
        bool max = args.Count > 0 && args[0].Equals("max", StringComparison.OrdinalIgnoreCase);
        int a0 = args.Count > 0 && !max ? int.Parse(args[0], CultureInfo.InvariantCulture) : -1;
        int a1 = args.Count > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : -1;
        switch (n)
        {
            case "bit": return Bit;
            case "tinyint": return new(TSqlType.TinyInt, "smallint", "tinyint");
            case "smallint": return new(TSqlType.SmallInt, "smallint", "smallint");
            case "int": case "integer": return Int;
            case "bigint": return BigInt;
            case "decimal": case "numeric":
                {
                    byte p = (byte)(a0 < 0 ? 18 : a0), s = (byte)(a1 < 0 ? 0 : a1);
                    return new(TSqlType.Decimal, $"numeric({p},{s})", $"decimal({p},{s})", 0, p, s);
                }
            case "money": return new(TSqlType.Money, "numeric(19,4)", "money", 0, 19, 4);
            case "smallmoney": return new(TSqlType.Money, "numeric(10,4)", "smallmoney", 0, 10, 4);
            case "float": return a0 is > 0 and <= 24 ? new(TSqlType.Real, "real", "real") : new(TSqlType.Float, "double precision", "float");
            case "real": return new(TSqlType.Real, "real", "real");
            case "datetime": return DateTime;
            // timestamp(0) keeps seconds, whereas SQL Server smalldatetime rounds to the minute
            // and stores zero seconds.
            case "smalldatetime": return new(TSqlType.DateTime, "timestamp(0)", "smalldatetime");
            case "datetime2":
                // Precision is capped at 6 here, so datetime2(7) keeps microseconds, while SQL
                // Server keeps 100-nanosecond units.
                return a0 < 0 ? DateTime2 : new(TSqlType.DateTime2, $"timestamp({Math.Min(a0, 6)})", $"datetime2({a0})", 0, 0, (byte)a0);
            // datetimeoffset maps to timestamptz, which stores only the instant, and ToClr turns a
            // DateTimeOffset into its UTC DateTime, so the offset SQL Server keeps is lost.
            case "datetimeoffset": return new(TSqlType.DateTime2, "timestamptz", "datetimeoffset");
            case "date": return new(TSqlType.Date, "date", "date");
            case "time": return new(TSqlType.Time, "time", "time");
            case "nvarchar": case "sysname":
                if (n == "sysname") a0 = 128;
                // A missing length always gives 1 here, as in a SQL Server declaration, though SQL
                // Server uses 30 in CAST and CONVERT.
                return max ? NVarCharMax : NVarChar(a0 < 0 ? 1 : a0);
            case "varchar":
                return max ? new(TSqlType.VarCharMax, "text", "varchar(max)") : new(TSqlType.VarChar, $"varchar({(a0 < 0 ? 1 : a0)})", $"varchar({(a0 < 0 ? 1 : a0)})", a0 < 0 ? 1 : a0);
            case "nchar": return new(TSqlType.NVarChar, $"char({(a0 < 0 ? 1 : a0)})", $"nchar({(a0 < 0 ? 1 : a0)})", a0 < 0 ? 1 : a0);
            case "char": return new(TSqlType.VarChar, $"char({(a0 < 0 ? 1 : a0)})", $"char({(a0 < 0 ? 1 : a0)})", a0 < 0 ? 1 : a0);
            case "ntext": case "xml": return new(TSqlType.NVarCharMax, "text", n);
            case "text": return new(TSqlType.VarCharMax, "text", "text");
            case "uniqueidentifier": return new(TSqlType.UniqueIdentifier, "uuid", "uniqueidentifier");
            case "varbinary": case "binary": case "image": case "rowversion": case "timestamp":
                return new(TSqlType.VarBinary, "bytea", max ? "varbinary(max)" : n, max ? 0 : Math.Max(a0, 0));
            default: throw new TSqlException(2715, $"Column, parameter, or variable: Cannot find data type {name}.");
        }
    }

    /// <summary>Parses the spelling kept in a column comment, e.g. "nvarchar(255)".</summary>
    public static TypeSpec ParseDecl(string decl)
    {
        int p = decl.IndexOf('(');
        if (p < 0) return Parse(decl, Array.Empty<string>());
        var args = decl[(p + 1)..decl.LastIndexOf(')')].Split(',', StringSplitOptions.TrimEntries);
        return Parse(decl[..p], args);
    }

    /// <summary>The T-SQL type of a value PostgreSQL computed (an expression with no declared column behind it),
    /// from its data type name such as "numeric(18,3)" or "character varying(50)".</summary>
    public static TypeSpec FromPg(string dataTypeName)
    {
        string t = dataTypeName.ToLowerInvariant();
        string args = "";
        int p = t.IndexOf('(');
        if (p >= 0) { args = t[(p + 1)..t.IndexOf(')')]; t = t[..p].Trim(); }
        int A(int i) => int.Parse(args.Split(',')[i], CultureInfo.InvariantCulture);
        switch (t)
        {
            case "smallint": return new(TSqlType.SmallInt, "smallint", "smallint");
            case "integer": case "oid": case "regclass": return Int;
            case "bigint": return BigInt;
            case "numeric":
                return args.Length > 0
                    ? new(TSqlType.Decimal, $"numeric({A(0)},{A(1)})", $"decimal({A(0)},{A(1)})", 0, (byte)Math.Min(A(0), 38), (byte)A(1))
                    : new(TSqlType.Decimal, "numeric", "decimal(38,0)", 0, 38, 0);
            case "real": return new(TSqlType.Real, "real", "real");
            case "double precision": return new(TSqlType.Float, "double precision", "float");
            case "boolean": return Bit;
            case "timestamp without time zone": return DateTime;
            case "timestamp with time zone": return new(TSqlType.DateTime2, "timestamptz", "datetimeoffset");
            case "date": return new(TSqlType.Date, "date", "date");
            case "time without time zone": return new(TSqlType.Time, "time", "time");
            case "uuid": return new(TSqlType.UniqueIdentifier, "uuid", "uniqueidentifier");
            case "bytea": return new(TSqlType.VarBinary, "bytea", "varbinary(max)");
            case "character varying": case "character":
                return args.Length > 0 && A(0) <= 4000 ? NVarChar(A(0)) : NVarCharMax;
            default: return NVarCharMax;
        }
    }

    public ColumnInfo ToColumn(string name, bool nullable = true) => new(name, Type, Length, Precision, Scale, nullable);

    public NpgsqlDbType DbType => Type switch
    {
        TSqlType.Bit or TSqlType.TinyInt or TSqlType.SmallInt => NpgsqlDbType.Smallint,
        TSqlType.Int => NpgsqlDbType.Integer,
        TSqlType.BigInt => NpgsqlDbType.Bigint,
        TSqlType.Decimal or TSqlType.Money => NpgsqlDbType.Numeric,
        TSqlType.Float => NpgsqlDbType.Double,
        TSqlType.Real => NpgsqlDbType.Real,
        TSqlType.DateTime or TSqlType.DateTime2 => Pg == "timestamptz" ? NpgsqlDbType.TimestampTz : NpgsqlDbType.Timestamp,
        TSqlType.Date => NpgsqlDbType.Date,
        TSqlType.Time => NpgsqlDbType.Time,
        TSqlType.UniqueIdentifier => NpgsqlDbType.Uuid,
        TSqlType.VarBinary => NpgsqlDbType.Bytea,
        _ => NpgsqlDbType.Text
    };

    /// <summary>A .NET value of this T-SQL type as PostgreSQL takes it (bit is kept as smallint 0/1).</summary>
    public object ToPg(object? v)
    {
        v = ToClr(v);
        return v switch
        {
            null => DBNull.Value,
            bool b => (short)(b ? 1 : 0),
            byte b => (short)b,
            DateTime d when Pg == "timestamptz" => d.Kind == DateTimeKind.Unspecified ? System.DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime(),
            DateTime d => System.DateTime.SpecifyKind(d, DateTimeKind.Unspecified),
            _ => v
        };
    }

    /// <summary>Converts a value (from PostgreSQL, a literal or a parameter) to the .NET type the wire
    /// layer expects for this T-SQL type.</summary>
    public object? ToClr(object? v)
    {
        if (v is null or DBNull) return null;
        var ci = CultureInfo.InvariantCulture;
        switch (Type)
        {
            case TSqlType.Bit:
                return v switch
                {
                    bool b => b,
                    string s => s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || (!s.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) && decimal.Parse(s, ci) != 0),
                    _ => Convert.ToDecimal(v, ci) != 0
                };
            // Convert rounds a fractional value to the nearest integer (3.7 gives 4, 2.5 gives 2),
            // whereas SQL Server truncates toward zero when converting decimal or float to integer
            // types (3.7 gives 3).
            case TSqlType.TinyInt: return Convert.ToByte(v is bool b1 ? (b1 ? 1 : 0) : v, ci);
            case TSqlType.SmallInt: return Convert.ToInt16(v is bool b2 ? (b2 ? 1 : 0) : v, ci);
            case TSqlType.Int: return Convert.ToInt32(v is bool b3 ? (b3 ? 1 : 0) : v, ci);
            case TSqlType.BigInt: return Convert.ToInt64(v is bool b4 ? (b4 ? 1 : 0) : v, ci);
            case TSqlType.Decimal:
            case TSqlType.Money:
                {
                    decimal d = Convert.ToDecimal(v, ci);
                    return Precision > 0 ? Math.Round(d, Scale, MidpointRounding.AwayFromZero) : d;
                }
            case TSqlType.Float: return Convert.ToDouble(v, ci);
            case TSqlType.Real: return Convert.ToSingle(v, ci);
            case TSqlType.DateTime:
            case TSqlType.DateTime2:
            case TSqlType.Date:
                return v switch
                {
                    DateTime d => Type == TSqlType.Date ? d.Date : d.Kind == DateTimeKind.Utc && Pg != "timestamptz" ? d.ToLocalTime() : d,
                    DateTimeOffset o => o.UtcDateTime,
                    DateOnly o => o.ToDateTime(TimeOnly.MinValue),
                    string s => System.DateTime.Parse(s, ci),
                    _ => Convert.ToDateTime(v, ci)
                };
            case TSqlType.Time:
                return v switch { TimeSpan t => t, TimeOnly t => t.ToTimeSpan(), DateTime d => d.TimeOfDay, _ => TimeSpan.Parse(v.ToString()!, ci) };
            case TSqlType.UniqueIdentifier: return v is Guid g ? g : Guid.Parse(v.ToString()!);
            case TSqlType.VarBinary: return v is byte[] ? v : System.Text.Encoding.Unicode.GetBytes(v.ToString()!);
            default:
                // A DateTime becomes text as yyyy-MM-dd HH:mm:ss.fff, whereas SQL Server's default
                // conversion of datetime to character types uses the mon dd yyyy hh:miAM style.
                return v switch
                {
                    string s => s,
                    bool b => b ? "1" : "0",
                    DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", ci),
                    IFormattable f => f.ToString(null, ci),
                    _ => v.ToString()
                };
        }
    }

    /// <summary>The type of an RPC parameter as it arrived.</summary>
    public static TypeSpec Of(SqlParam p) => p.Type switch
    {
        TSqlType.NVarChar => p.Length is > 0 and <= 4000 ? NVarChar(p.Length) : NVarCharMax,
        TSqlType.VarChar => p.Length is > 0 and <= 8000 ? new(TSqlType.VarChar, $"varchar({p.Length})", $"varchar({p.Length})", p.Length) : new(TSqlType.VarCharMax, "text", "varchar(max)"),
        TSqlType.Decimal => Parse("decimal", new[] { (p.Precision == 0 ? 38 : p.Precision).ToString(CultureInfo.InvariantCulture), p.Scale.ToString(CultureInfo.InvariantCulture) }),
        TSqlType.DateTime2 => DateTime2,
        _ => Parse(p.Type switch
        {
            TSqlType.NVarCharMax => "ntext", TSqlType.VarCharMax => "text", TSqlType.UniqueIdentifier => "uniqueidentifier",
            _ => p.Type.ToString().ToLowerInvariant()
        }, Array.Empty<string>())
    };
}
