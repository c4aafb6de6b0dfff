// Stand-in for SQL Server: the contract between the TDS wire layer (Tds/) and the engine that runs
// T-SQL on PostgreSQL (Engine/).
namespace SqlServerStandIn;

/// <summary>The SQL Server types that go back on the wire (and that RPC parameters arrive as).</summary>
public enum TSqlType
{
    Bit, TinyInt, SmallInt, Int, BigInt, Decimal, Money, Float, Real,
    DateTime, DateTime2, Date, Time, NVarChar, VarChar, NVarCharMax, VarCharMax, UniqueIdentifier, VarBinary
}

/// <summary>A result column. Length in characters for (n)varchar (0 = max); Precision/Scale for decimal.</summary>
public sealed record ColumnInfo(string Name, TSqlType Type, int Length = 0, byte Precision = 0, byte Scale = 0, bool Nullable = true);

/// <summary>An RPC parameter of sp_executesql; Name keeps its '@'. Value is a .NET value or null.</summary>
public sealed record SqlParam(string Name, TSqlType Type, object? Value, int Length = 0, byte Precision = 0, byte Scale = 0, bool IsOutput = false);

public abstract record BatchItem;

/// <summary>Rows hold .NET values matching the column type: bool, byte, short, int, long, decimal,
/// double, float, DateTime, TimeSpan, string, Guid, byte[] or null.</summary>
public sealed record ResultSetItem(IReadOnlyList<ColumnInfo> Columns, IReadOnlyList<object?[]> Rows) : BatchItem;

/// <summary>Rows affected by one statement; the engine emits it only while SET NOCOUNT is OFF.</summary>
public sealed record RowCountItem(long Count) : BatchItem;

/// <summary>An error; it ends the batch (THROW 50001 gives Number 50001, Class 16).</summary>
public sealed record ErrorItem(int Number, byte State, byte Class, string Message) : BatchItem;

/// <summary>One client connection's session: its own PostgreSQL connection, variables and transaction.</summary>
public interface ISqlSession : IAsyncDisposable
{
    /// <summary>Runs a SQL batch (or sp_executesql's statement with its parameters).</summary>
    Task<IReadOnlyList<BatchItem>> ExecuteAsync(string sql, IReadOnlyList<SqlParam> parameters, CancellationToken ct);
    Task BeginTransactionAsync(CancellationToken ct);
    Task CommitAsync(CancellationToken ct);
    Task RollbackAsync(CancellationToken ct);
    /// <summary>True while a transaction is open (the wire layer sends ENVCHANGE when it changes).</summary>
    bool InTransaction { get; }
    /// <summary>Connection reset (RESETCONNECTION flag): rolls back and clears session state.</summary>
    Task ResetAsync(CancellationToken ct);
}

public interface ISqlEngine
{
    Task<ISqlSession> OpenSessionAsync(CancellationToken ct);
    /// <summary>--init: recreates the PostgreSQL database, then runs a T-SQL script split on GO.</summary>
    Task RunScriptAsync(string path, CancellationToken ct);
}
