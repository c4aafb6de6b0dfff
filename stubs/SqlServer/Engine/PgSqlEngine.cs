// Stand-in for SQL Server: the engine that runs T-SQL batches on PostgreSQL 15 through Npgsql.
// Control flow, variables, THROW, EXEC and app locks run here; every other statement is translated
// (PgTranslator) and run by PostgreSQL. Declared T-SQL column types are kept as PostgreSQL comments
// ("nvarchar(255)|Client_ID") so results go back typed and spelled as SQL Server would send them.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

public sealed class PgSqlEngine : ISqlEngine
{
    readonly NpgsqlConnectionStringBuilder _csb;
    readonly Lazy<NpgsqlDataSource> _ds;
    readonly ConcurrentDictionary<string, List<Stmt>> _parsed = new();
    internal readonly ConcurrentDictionary<uint, Dictionary<short, (TypeSpec Type, string Name)>> Columns = new();
    internal readonly ConcurrentDictionary<string, uint> Tables = new(StringComparer.OrdinalIgnoreCase);

    public PgSqlEngine(string pgConnString)
    {
        _csb = new NpgsqlConnectionStringBuilder(pgConnString) { IncludeErrorDetail = true };
        // GETDATE() answers in this machine's time zone, as SQL Server answers in its host's.
        if (string.IsNullOrEmpty(_csb.Timezone) && TimeZoneInfo.Local.HasIanaId) _csb.Timezone = TimeZoneInfo.Local.Id;
        _ds = new Lazy<NpgsqlDataSource>(() => NpgsqlDataSource.Create(_csb.ConnectionString));
    }

    public async Task<ISqlSession> OpenSessionAsync(CancellationToken ct) =>
        new PgSqlSession(this, await _ds.Value.OpenConnectionAsync(ct));

    public async Task RunScriptAsync(string path, CancellationToken ct)
    {
        string db = _csb.Database ?? throw new InvalidOperationException("The PostgreSQL connection string names no database.");
        var admin = new NpgsqlConnectionStringBuilder(_csb.ConnectionString) { Database = "postgres", Pooling = false };
        await using (var conn = new NpgsqlConnection(admin.ConnectionString))
        {
            await conn.OpenAsync(ct);
            string q = "\"" + db.Replace("\"", "\"\"") + "\"";
            await using (var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {q} WITH (FORCE)", conn)) await drop.ExecuteNonQueryAsync(ct);
            // ICU's root collation sorts text as SQL Server's case-insensitive default collation does (a, A, b, B)
            try
            {
                await using var create = new NpgsqlCommand($"CREATE DATABASE {q} ENCODING 'UTF8' TEMPLATE template0 LOCALE_PROVIDER icu ICU_LOCALE 'und' LOCALE 'C.UTF-8'", conn);
                await create.ExecuteNonQueryAsync(ct);
            }
            catch (PostgresException)
            {
                await using var create = new NpgsqlCommand($"CREATE DATABASE {q} ENCODING 'UTF8' TEMPLATE template0", conn);
                await create.ExecuteNonQueryAsync(ct);
            }
        }
        Columns.Clear();
        Tables.Clear();
        await using var session = (PgSqlSession)await OpenSessionAsync(ct);
        await session.RunPlainAsync(PgSetup.Sql, ct);
        string script = await File.ReadAllTextAsync(path, ct);
        int n = 0;
        foreach (var batch in Regex.Split(script, @"^[ \t]*GO[ \t]*(?:--[^\n]*)?\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            n++;
            if (string.IsNullOrWhiteSpace(batch)) continue;
            foreach (var item in await session.ExecuteAsync(batch, Array.Empty<SqlParam>(), ct))
                if (item is ErrorItem e) throw new InvalidOperationException($"{path}, batch {n}: {e.Message}");
        }
    }

    internal List<Stmt> Parse(string sql)
    {
        if (_parsed.TryGetValue(sql, out var p)) return p;
        p = TSqlBatchParser.Parse(sql);
        if (_parsed.Count > 5000) _parsed.Clear();
        _parsed[sql] = p;
        return p;
    }

    /// <summary>Forgets what is known of tables and columns (after DDL).</summary>
    internal void Forget()
    {
        Columns.Clear();
        Tables.Clear();
    }
}
