// Stand-in for SQL Server: one client connection's session on its own PostgreSQL connection. It runs
// a batch statement by statement: control flow and variables here, the rest through PostgreSQL, and
// turns what PostgreSQL returns into SQL Server-typed result sets, row counts and errors.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

sealed class Variable(TypeSpec type, object? value)
{
    public TypeSpec Type { get; } = type;
    public object? Value { get; set; } = value;
}

sealed class PgResult
{
    public readonly List<(string Name, string TypeName, uint TableOid, short Attnum)> Cols = new();
    public readonly List<object?[]> Rows = new();
    public int Affected;
}

public sealed class PgSqlSession : ISqlSession
{
    sealed class Batch(Dictionary<string, Variable> vars, List<BatchItem> items)
    {
        public readonly Dictionary<string, Variable> Vars = vars;
        public readonly List<BatchItem> Items = items;
    }

    sealed class EndBatch : Exception { }

    readonly PgSqlEngine _engine;
    readonly NpgsqlConnection _conn;
    NpgsqlTransaction? _tx;
    bool _noCount, _sessionLocks;
    long _rowCount;

    internal PgSqlSession(PgSqlEngine engine, NpgsqlConnection conn)
    {
        _engine = engine;
        _conn = conn;
    }

    public bool InTransaction => _tx != null;

    public async Task<IReadOnlyList<BatchItem>> ExecuteAsync(string sql, IReadOnlyList<SqlParam> parameters, CancellationToken ct)
    {
        var vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in parameters)
        {
            var type = TypeSpec.Of(p);
            // A parameter marked IsOutput is filled and read like any other, but its final value
            // is not handed back, whereas sp_executesql returns OUTPUT parameter values to the
            // caller.
            vars[p.Name.StartsWith('@') ? p.Name : "@" + p.Name] = new Variable(type, type.ToClr(p.Value));
        }
        var b = new Batch(vars, new List<BatchItem>());
        try
        {
            // Any error, a duplicate key or a foreign key conflict included, ends the whole batch
            // here; in SQL Server such errors end only the failing statement and the batch goes
            // on.
            foreach (var s in _engine.Parse(sql)) await Run(s, b, ct);
        }
        catch (EndBatch) { }
        catch (TSqlException e) { b.Items.Add(new ErrorItem(e.Number, e.State, e.Class, e.Message)); }
        catch (PostgresException e) { b.Items.Add(MapError(e)); }
        catch (Exception e) when (e is not OperationCanceledException && !ct.IsCancellationRequested)
        {
            b.Items.Add(new ErrorItem(50000, 1, 16, "SQL Server stand-in: " + e.Message));
        }
        return b.Items;
    }

    public async Task BeginTransactionAsync(CancellationToken ct)
    {
        // A second call keeps the transaction that is already open, one commit ends it, and
        // @@TRANCOUNT reads only 0 or 1. SQL Server nests instead: each BEGIN TRANSACTION raises
        // @@TRANCOUNT, and only the outermost COMMIT commits.
        _tx ??= await _conn.BeginTransactionAsync(ct);
    }

    public async Task CommitAsync(CancellationToken ct)
    {
        if (_tx == null) return;
        await _tx.CommitAsync(ct);
        await _tx.DisposeAsync();
        _tx = null;
    }

    public async Task RollbackAsync(CancellationToken ct)
    {
        if (_tx == null) return;
        await _tx.RollbackAsync(ct);
        await _tx.DisposeAsync();
        _tx = null;
    }

    public async Task ResetAsync(CancellationToken ct)
    {
        await RollbackAsync(ct);
        _noCount = false;
        _rowCount = 0;
        if (!_sessionLocks) return;
        _sessionLocks = false;
        await using var cmd = new NpgsqlCommand("SELECT pg_advisory_unlock_all()", _conn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async ValueTask DisposeAsync()
    {
        try { await RollbackAsync(CancellationToken.None); } catch (NpgsqlException) { }
        await _conn.DisposeAsync();
    }

    /// <summary>Runs plain PostgreSQL text (the setup script) as it is.</summary>
    internal async Task RunPlainAsync(string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, _conn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ---------------------------------------------------------------- statements

    async Task Run(Stmt s, Batch b, CancellationToken ct)
    {
        switch (s)
        {
            case BlockStmt block:
                foreach (var x in block.Body) await Run(x, b, ct);
                break;
            case IfStmt f:
                if (await Condition(f.Cond, b, ct)) await Run(f.Then, b, ct);
                else if (f.Else != null) await Run(f.Else, b, ct);
                break;
            case DeclareStmt d:
                foreach (var (name, type, init) in d.Vars)
                {
                    var v = new Variable(type, null);
                    b.Vars[name] = v;
                    if (init is Span e) v.Value = await Scalar(e, type, b, ct);
                }
                break;
            case SetVarStmt sv:
                {
                    var v = Lookup(b, sv.Name);
                    // A SET assignment leaves @@ROWCOUNT as it was; in SQL Server a simple
                    // assignment sets it to 1.
                    v.Value = await Scalar(sv.Expr, v.Type, b, ct);
                    break;
                }
            case SetOptionStmt so:
                // Any other option that reaches here has no effect; in SQL Server, for example,
                // SET XACT_ABORT ON makes an error roll back the whole transaction.
                if (so.Option == "NOCOUNT") _noCount = so.On;
                break;
            case ThrowStmt th:
                {
                    if (th.Args.Count != 3) throw new TSqlException(102, "The SQL Server stand-in supports THROW with its three arguments only.", 1, 15);
                    // Any number is accepted here; SQL Server's THROW refuses error numbers below
                    // 50000.
                    int number = Convert.ToInt32(await Scalar(th.Args[0], TypeSpec.Int, b, ct), CultureInfo.InvariantCulture);
                    string msg = (string?)await Scalar(th.Args[1], TypeSpec.NVarCharMax, b, ct) ?? "";
                    byte state = Convert.ToByte(await Scalar(th.Args[2], TypeSpec.Int, b, ct), CultureInfo.InvariantCulture);
                    b.Items.Add(new ErrorItem(number, state, 16, msg));
                    throw new EndBatch();
                }
            case ExecProcStmt ep:
                await ExecProc(ep, b, ct);
                break;
            case ExecStringStmt es:
                {
                    string text = (string?)await Scalar(es.Expr, TypeSpec.NVarCharMax, b, ct) ?? "";
                    var inner = new Batch(new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase), b.Items);
                    // A RETURN inside the string ends the outer batch too, since EndBatch passes
                    // straight out; in SQL Server a RETURN in dynamic SQL ends only that inner
                    // batch.
                    foreach (var x in _engine.Parse(text)) await Run(x, inner, ct);
                    break;
                }
            case ReturnStmt:
                throw new EndBatch();
            case SqlStmt q:
                await RunSql(q, b, ct);
                break;
        }
    }

    Variable Lookup(Batch b, string name)
    {
        if (b.Vars.TryGetValue(name, out var v)) return v;
        return name.ToUpperInvariant() switch
        {
            "@@ROWCOUNT" => new Variable(TypeSpec.Int, (int)_rowCount),
            "@@TRANCOUNT" => new Variable(TypeSpec.Int, _tx != null ? 1 : 0),
            "@@SPID" => new Variable(TypeSpec.Int, _conn.ProcessID),
            _ => throw new TSqlException(137, $"Must declare the scalar variable \"{name}\".", 2, 15)
        };
    }

    TypeSpec? VarType(Batch b, string name)
    {
        if (b.Vars.TryGetValue(name, out var v)) return v.Type;
        return name.StartsWith("@@", StringComparison.Ordinal) ? TypeSpec.Int : null;
    }

    PgTranslator Translator(Span s, Batch b) => new(s.T, n => VarType(b, n));

    async Task<bool> Condition(Span c, Batch b, CancellationToken ct)
    {
        var ps = Translator(c, b).Condition(c);
        var r = await RunPg(ps.Sql, ps.Vars, b, ct);
        return Convert.ToInt32(r.Rows[0][0], CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>The value of an expression, converted to the type it is assigned to.</summary>
    async Task<object?> Scalar(Span e, TypeSpec type, Batch b, CancellationToken ct)
    {
        if (e.Count == 1)
        {
            var k = e[0];
            if (k.Kind == TokKind.Variable) return type.ToClr(Lookup(b, k.Text).Value);
            if (k.Kind == TokKind.String) return type.ToClr(k.Text);
            if (k.Kind == TokKind.Number) return type.ToClr(decimal.Parse(k.Text, NumberStyles.Float, CultureInfo.InvariantCulture));
            if (k.Is("NULL")) return null;
        }
        if (e.Count == 2 && e[0].IsOp("-") && e[1].Kind == TokKind.Number)
            return type.ToClr(-decimal.Parse(e[1].Text, NumberStyles.Float, CultureInfo.InvariantCulture));
        // (SELECT ... FOR JSON ...) computed here
        if (e.Count > 3 && e[0].IsOp("(") && e[e.Count - 1].IsOp(")") && e[1].Is("SELECT") && e.Tokens.Any(x => x.Is("JSON")))
        {
            var inner = e.Sub(1, e.Count - 1);
            var q = Translator(inner, b).Statement(inner);
            if (q.ForJson)
            {
                var r = await RunPg(q.Sql, q.Vars, b, ct);
                var rs = await BuildResult(r, q.Hints, b, ct);
                return type.ToClr(ForJsonText(rs, q.JsonIncludeNulls, q.JsonWithoutArray));
            }
        }
        var ps = Translator(e, b).Scalar(e, type);
        var res = await RunPg(ps.Sql, ps.Vars, b, ct);
        return type.ToClr(res.Rows[0][0]);
    }

    async Task RunSql(SqlStmt q, Batch b, CancellationToken ct)
    {
        var ps = Translator(q.Tokens, b).Statement(q.Tokens);
        if (ps.Kind == "VIEW")
        {
            await CreateView(ps, b, ct);
            _engine.Forget();
            return;
        }
        var r = await RunPg(ps.Sql, ps.Vars, b, ct);
        foreach (var a in ps.After) await RunPg(a, Array.Empty<string>(), b, ct);
        if (ps.Ddl) _engine.Forget();
        if (ps.AssignVars != null)
        {
            if (r.Rows.Count > 0)
            {
                var last = r.Rows[^1];
                for (int k = 0; k < ps.AssignVars.Count; k++)
                {
                    var v = Lookup(b, ps.AssignVars[k]);
                    v.Value = v.Type.ToClr(last[k]);
                }
            }
            _rowCount = r.Rows.Count;
            return;
        }
        if (r.Cols.Count > 0)
        {
            var rs = await BuildResult(r, ps.Hints, b, ct);
            if (ps.ForJson)
                rs = new ResultSetItem(new[] { TypeSpec.NVarCharMax.ToColumn("JSON_F52E2B61-18A1-11d1-B105-00805F49916B") },
                    rs.Rows.Count == 0 ? new List<object?[]>() : new List<object?[]> { new object?[] { ForJsonText(rs, ps.JsonIncludeNulls, ps.JsonWithoutArray) } });
            b.Items.Add(rs);
            _rowCount = rs.Rows.Count;
            // the count that follows a result set is the SELECT's own (the wire layer marks it so)
            if (!_noCount && ps.Kind is "SELECT" or "WITH") b.Items.Add(new RowCountItem(rs.Rows.Count));
        }
        if (ps.Kind is "INSERT" or "UPDATE" or "DELETE" or "MERGE")
        {
            _rowCount = r.Affected;
            if (!_noCount) b.Items.Add(new RowCountItem(r.Affected));
        }
    }

    async Task CreateView(PgStatement ps, Batch b, CancellationToken ct)
    {
        string view = PgTranslator.Ident(ps.ViewName!);
        try { await RunPg(ps.Sql, ps.Vars, b, ct); }
        catch (PostgresException e) when (e.SqlState == "42P16")
        {
            // a changed column list: SQL Server's CREATE OR ALTER replaces the view whatever it had
            await RunPg("DROP VIEW " + view, Array.Empty<string>(), b, ct);
            await RunPg("CREATE VIEW " + view + " AS " + ps.ViewSql, ps.Vars, b, ct);
        }
        // keep each view column's T-SQL type and spelling, as for table columns
        var r = await RunPg("SELECT * FROM (" + ps.ViewSql + ") AS \"__v\" LIMIT 0", ps.Vars, b, ct);
        var (specs, names) = await ResolveColumns(r, ps.Hints, b, ct);
        var sb = new StringBuilder($"COMMENT ON VIEW {view} IS {PgTranslator.Lit(ps.ViewName!)};");
        for (int i = 0; i < specs.Count; i++)
            // a numeric with no declared scale stays untyped: each query then takes the scale its values have
            if (!(r.Cols[i].TypeName == "numeric" && specs[i].Precision == 38))
                sb.Append($"COMMENT ON COLUMN {view}.\"{r.Cols[i].Name.Replace("\"", "\"\"")}\" IS {PgTranslator.Lit(specs[i].Decl + "|" + names[i])};");
        await RunPg(sb.ToString(), Array.Empty<string>(), b, ct);
    }

    async Task ExecProc(ExecProcStmt ep, Batch b, CancellationToken ct)
    {
        string proc = ep.Proc.ToLowerInvariant();
        if (proc.StartsWith("sys.", StringComparison.Ordinal) || proc.StartsWith("dbo.", StringComparison.Ordinal)) proc = proc[4..];
        var args = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in ep.Args)
            args[name ?? "@" + args.Count] = await Scalar(value, name != null && name.Equals("@LockTimeout", StringComparison.OrdinalIgnoreCase) ? TypeSpec.Int : TypeSpec.NVarCharMax, b, ct);
        string Arg(string n, string def) => args.TryGetValue(n, out var v) && v != null ? v.ToString()! : def;
        int result;
        switch (proc)
        {
            case "sp_getapplock":
                result = await GetAppLock(Arg("@Resource", ""), Arg("@LockMode", "Exclusive"), Arg("@LockOwner", "Transaction"),
                    int.Parse(Arg("@LockTimeout", "-1"), CultureInfo.InvariantCulture), ct);
                break;
            case "sp_releaseapplock":
                result = await ReleaseAppLock(Arg("@Resource", ""), Arg("@LockOwner", "Transaction"), ct);
                break;
            default:
                throw new TSqlException(2812, $"Could not find stored procedure '{ep.Proc}'.", 62, 16);
        }
        if (ep.ResultVar != null)
        {
            var v = Lookup(b, ep.ResultVar);
            v.Value = v.Type.ToClr(result);
        }
    }

    // ---------------------------------------------------------------- application locks (advisory locks)

    static long LockKey(string resource)
    {
        ulong h = 14695981039346656037UL;
        foreach (char c in resource) { h ^= c; h *= 1099511628211UL; }
        return unchecked((long)h);
    }

    async Task<bool> TryLock(string fn, long key, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand($"SELECT {fn}($1)", _conn, _tx);
        cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Bigint, Value = key });
        return (bool)(await cmd.ExecuteScalarAsync(ct))!;
    }

    /// <summary>sp_getapplock: 0 granted at once, 1 granted after waiting, -1 timed out, -999 no transaction for a transaction lock.</summary>
    async Task<int> GetAppLock(string resource, string mode, string owner, int timeoutMs, CancellationToken ct)
    {
        bool xact = owner.Equals("Transaction", StringComparison.OrdinalIgnoreCase);
        if (xact && _tx == null) return -999;
        // Update, IntentShared and IntentExclusive all take the exclusive lock here, so they block
        // one another, whereas SQL Server's lock compatibility lets some of them be held together.
        string fn = "pg_try_advisory" + (xact ? "_xact" : "") + "_lock" + (mode.Equals("Shared", StringComparison.OrdinalIgnoreCase) ? "_shared" : "");
        long key = LockKey(resource);
        _sessionLocks |= !xact;
        var sw = Stopwatch.StartNew();
        for (bool waited = false; ; waited = true)
        {
            if (await TryLock(fn, key, ct)) return waited ? 1 : 0;
            if (timeoutMs >= 0 && sw.ElapsedMilliseconds >= timeoutMs) return -1;
            await Task.Delay(20, ct);
        }
    }

    /// <summary>
    /// With the Transaction owner, 0 is returned and the lock stays held until the transaction
    /// ends, whereas SQL Server's sp_releaseapplock frees it at once.
    /// </summary>
    async Task<int> ReleaseAppLock(string resource, string owner, CancellationToken ct)
    {
        // a transaction's advisory locks end with the transaction in PostgreSQL
        if (owner.Equals("Transaction", StringComparison.OrdinalIgnoreCase)) return 0;
        if (await TryLock("pg_advisory_unlock", LockKey(resource), ct)) return 0;
        throw new TSqlException(1223, $"Cannot release the application lock (Database Principal: 'public', Resource: '{resource}') because it is not currently held.", 1, 16);
    }

    // ---------------------------------------------------------------- PostgreSQL and results

    static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSTANDIN_TRACE") == "1";

    async Task<PgResult> RunPg(string sql, IReadOnlyList<string> vars, Batch b, CancellationToken ct, bool untypedNulls = false)
    {
        if (Trace) Console.Error.WriteLine("[pg] " + sql);
        await using var cmd = new NpgsqlCommand(sql, _conn, _tx);
        foreach (var name in vars)
        {
            var v = Lookup(b, name);
            cmd.Parameters.Add(untypedNulls && v.Value == null
                ? new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = DBNull.Value }
                : new NpgsqlParameter { NpgsqlDbType = v.Type.DbType, Value = v.Type.ToPg(v.Value) });
        }
        if (_tx != null)
        {
            // SQL Server undoes only the failed statement; PostgreSQL would abort the whole transaction
            await using var sp = new NpgsqlCommand("SAVEPOINT tsql_statement", _conn, _tx);
            await sp.ExecuteNonQueryAsync(ct);
        }
        try
        {
            var res = new PgResult();
            await using (var r = await cmd.ExecuteReaderAsync(ct))
            {
                do
                {
                    if (r.FieldCount == 0) continue;
                    res.Cols.Clear();
                    res.Rows.Clear();
                    // the table and column a result column comes from, as PostgreSQL's row description tells
                    var schema = r.GetColumnSchema();
                    for (int i = 0; i < r.FieldCount; i++)
                        res.Cols.Add((r.GetName(i), r.GetDataTypeName(i), schema[i].TableOID, (short)(schema[i].ColumnAttributeNumber ?? 0)));
                    while (await r.ReadAsync(ct))
                    {
                        var row = new object?[r.FieldCount];
                        for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                        res.Rows.Add(row);
                    }
                } while (await r.NextResultAsync(ct));
                res.Affected = r.RecordsAffected;
            }
            return res;
        }
        catch (Exception e) when (_tx != null && (e is PostgresException || e is OperationCanceledException) || e is PostgresException pe && NullClash(pe))
        {
            if (_tx != null)
            {
                // Every PostgreSQL error inside a transaction, a deadlock (1205) included, undoes
                // only this command and leaves the transaction open; SQL Server rolls back the
                // whole transaction of a deadlock victim.
                await using var rb = new NpgsqlCommand("ROLLBACK TO SAVEPOINT tsql_statement", _conn, _tx);
                await rb.ExecuteNonQueryAsync(CancellationToken.None);
            }
            // SQL Server converts a NULL parameter to whatever its place needs (COALESCE(@nvarchar, bit_column)):
            // on a type clash the statement runs once more with its NULL parameters untyped
            if (e is PostgresException clash && NullClash(clash)) return await RunPg(sql, vars, b, ct, untypedNulls: true);
            throw;
        }

        bool NullClash(PostgresException e) =>
            !untypedNulls && e.SqlState is "42804" or "42883" && vars.Any(n => Lookup(b, n).Value == null);
    }

    async Task<(TypeSpec Type, string Name)?> ColumnMeta(uint oid, short attnum, CancellationToken ct) =>
        (await TableColumns(oid, ct)).TryGetValue(attnum, out var m) ? m : null;

    /// <summary>The T-SQL type and spelling of each column of a table or view, from its column comments.</summary>
    async Task<Dictionary<short, (TypeSpec Type, string Name)>> TableColumns(uint oid, CancellationToken ct)
    {
        if (!_engine.Columns.TryGetValue(oid, out var cols))
        {
            cols = new Dictionary<short, (TypeSpec, string)>();
            await using var cmd = new NpgsqlCommand(
                "SELECT attnum, col_description(attrelid, attnum) FROM pg_attribute WHERE attrelid = $1 AND attnum > 0 AND NOT attisdropped", _conn, _tx);
            cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Oid, Value = oid });
            await using (var r = await cmd.ExecuteReaderAsync(ct))
                while (await r.ReadAsync(ct))
                {
                    if (r.IsDBNull(1)) continue;
                    string c = r.GetString(1);
                    int bar = c.IndexOf('|');
                    if (bar > 0) cols[r.GetInt16(0)] = (TypeSpec.ParseDecl(c[..bar]), c[(bar + 1)..]);
                }
            _engine.Columns[oid] = cols;
        }
        return cols;
    }

    async Task<(TypeSpec Type, string Name)?> ColumnByName(string table, string column, CancellationToken ct)
    {
        if (!_engine.Tables.TryGetValue(table, out uint oid))
        {
            await using var cmd = new NpgsqlCommand("SELECT oid FROM pg_class WHERE relname = $1 AND relnamespace = 'public'::regnamespace", _conn, _tx);
            cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Text, Value = table.ToLowerInvariant() });
            if (await cmd.ExecuteScalarAsync(ct) is not uint found) return null;
            _engine.Tables[table] = oid = found;
        }
        foreach (var m in (await TableColumns(oid, ct)).Values)
            if (m.Name.Equals(column, StringComparison.OrdinalIgnoreCase)) return m;
        return null;
    }

    async Task<(List<TypeSpec> Specs, List<string> Names)> ResolveColumns(PgResult r, List<ResultHint>? hints, Batch b, CancellationToken ct)
    {
        int n = r.Cols.Count;
        var aligned = new ResultHint?[n];
        if (hints != null)
        {
            int star = hints.FindIndex(h => h.Star);
            if (star < 0 && hints.Count == n) for (int k = 0; k < n; k++) aligned[k] = hints[k];
            else if (star >= 0)
            {
                int after = hints.Count - star - 1;
                if (star + after <= n)
                {
                    for (int k = 0; k < star; k++) aligned[k] = hints[k];
                    for (int k = 0; k < after; k++) aligned[n - after + k] = hints[star + 1 + k];
                }
            }
        }
        var specs = new List<TypeSpec>(n);
        var names = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            var h = aligned[i];
            var (pgName, typeName, oid, attnum) = r.Cols[i];
            TypeSpec? ts = h?.Type;
            string? metaName = null;
            if (ts == null && h?.Var != null) ts = Lookup(b, h.Var).Type;
            if (ts == null && h?.Table != null && h.Column != null && await ColumnByName(h.Table, h.Column, ct) is { } byName) (ts, metaName) = byName;
            if (ts == null && oid != 0 && attnum > 0 && await ColumnMeta(oid, attnum, ct) is { } meta) (ts, metaName) = meta;
            if (ts == null)
            {
                ts = TypeSpec.FromPg(typeName);
                if (ts.Pg == "numeric")
                {
                    // an expression's numeric has no declared scale: take the largest the values have
                    int scale = 0;
                    foreach (var row in r.Rows)
                        if (row[i] is decimal d) scale = Math.Max(scale, d.Scale);
                    // Precision is always 38 here, and the scale follows the rows: values 1.50 and
                    // 2 give scale 2, and no rows give scale 0. SQL Server derives an expression's
                    // precision and scale from its operand types, so its result keeps one type
                    // whatever the rows are.
                    ts = TypeSpec.Parse("decimal", new[] { "38", Math.Min(scale, 38).ToString(CultureInfo.InvariantCulture) });
                }
            }
            specs.Add(ts);
            names.Add(h?.Name ?? metaName ?? (pgName == "?column?" ? "" : pgName));
        }
        return (specs, names);
    }

    async Task<ResultSetItem> BuildResult(PgResult r, List<ResultHint>? hints, Batch b, CancellationToken ct)
    {
        var (specs, names) = await ResolveColumns(r, hints, b, ct);
        var cols = specs.Select((s, i) => s.ToColumn(names[i])).ToList();
        var rows = new List<object?[]>(r.Rows.Count);
        foreach (var row in r.Rows)
        {
            var o = new object?[row.Length];
            for (int i = 0; i < row.Length; i++) o[i] = specs[i].ToClr(row[i]);
            rows.Add(o);
        }
        return new ResultSetItem(cols, rows);
    }

    static readonly JavaScriptEncoder JsonEncoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

    /// <summary>FOR JSON PATH text of a result set (NULL for no rows, as SQL Server gives).</summary>
    static string? ForJsonText(ResultSetItem rs, bool includeNulls, bool withoutArray)
    {
        if (rs.Rows.Count == 0) return null;
        var sb = new StringBuilder();
        if (!withoutArray) sb.Append('[');
        for (int r = 0; r < rs.Rows.Count; r++)
        {
            if (r > 0) sb.Append(',');
            sb.Append('{');
            bool first = true;
            for (int c = 0; c < rs.Columns.Count; c++)
            {
                var v = rs.Rows[r][c];
                if (v == null && !includeNulls) continue;
                if (!first) sb.Append(',');
                first = false;
                // Column names go out as they are, so Client.Id stays one key, where FOR JSON PATH
                // nests it as {"Client":{"Id":...}}. A string column that holds JSON from a nested
                // FOR JSON is quoted and escaped here, where SQL Server embeds it as JSON.
                sb.Append('"').Append(JsonEncodedText.Encode(rs.Columns[c].Name, JsonEncoder)).Append("\":");
                sb.Append(v switch
                {
                    null => "null",
                    bool x => x ? "true" : "false",
                    DateTime d when rs.Columns[c].Type == TSqlType.Date => "\"" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\"",
                    DateTime d => "\"" + d.ToString(d.Ticks % TimeSpan.TicksPerSecond == 0 ? "yyyy-MM-ddTHH:mm:ss" : rs.Columns[c].Type == TSqlType.DateTime ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "\"",
                    Guid g => "\"" + g.ToString().ToUpperInvariant() + "\"",
                    string s => "\"" + JsonEncodedText.Encode(s, JsonEncoder) + "\"",
                    IFormattable f when v is not TimeSpan => f.ToString(null, CultureInfo.InvariantCulture),
                    _ => "\"" + JsonEncodedText.Encode(v.ToString()!, JsonEncoder) + "\""
                });
            }
            sb.Append('}');
        }
        if (!withoutArray) sb.Append(']');
        return sb.ToString();
    }

    static ErrorItem MapError(PostgresException e)
    {
        string table = e.TableName ?? "";
        return e.SqlState switch
        {
            "23505" => (e.ConstraintName ?? "").StartsWith("pk", StringComparison.OrdinalIgnoreCase) || (e.ConstraintName ?? "").EndsWith("_pkey", StringComparison.Ordinal)
                ? new ErrorItem(2627, 1, 14, $"Violation of PRIMARY KEY constraint '{e.ConstraintName}'. Cannot insert duplicate key in object 'dbo.{table}'. {e.Detail}")
                : new ErrorItem(2601, 1, 14, $"Cannot insert duplicate key row in object 'dbo.{table}' with unique index '{e.ConstraintName}'. {e.Detail}"),
            "23503" => new ErrorItem(547, 0, 16, $"The statement conflicted with the FOREIGN KEY constraint \"{e.ConstraintName}\". {e.Detail}"),
            "23502" => new ErrorItem(515, 2, 16, $"Cannot insert the value NULL into column '{e.ColumnName}', table 'dbo.{table}'; column does not allow nulls."),
            "22P02" or "22007" or "22008" => new ErrorItem(245, 1, 16, "Conversion failed: " + e.MessageText),
            "22003" => new ErrorItem(8115, 2, 16, "Arithmetic overflow error: " + e.MessageText),
            "22012" => new ErrorItem(8134, 1, 16, "Divide by zero error encountered."),
            "22001" => new ErrorItem(2628, 1, 16, "String or binary data would be truncated: " + e.MessageText),
            "40P01" => new ErrorItem(1205, 51, 13, "Transaction was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction."),
            "55P03" => new ErrorItem(1222, 56, 16, "Lock request time out period exceeded."),
            "42P01" => new ErrorItem(208, 1, 16, "Invalid object name: " + e.MessageText),
            "42703" => new ErrorItem(207, 1, 16, "Invalid column name: " + e.MessageText),
            "42P07" => new ErrorItem(2714, 6, 16, "There is already an object with that name in the database: " + e.MessageText),
            _ => new ErrorItem(50000, 1, 16, e.MessageText + (e.Detail != null ? " " + e.Detail : "") + " (" + e.SqlState + ")")
        };
    }
}
