// Stand-in for SQL Server: a TDS listener on 127.0.0.1 that keeps its data in PostgreSQL.
// Args: --port N --pg "<npgsql connection string>" [--init schema.sql]
using SqlServerStandIn;
using SqlServerStandIn.Tds;

int port = 14330;
string? pg = null, init = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--pg": pg = args[i + 1]; break;
        case "--init": init = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown argument {args[i]}"); return 2;
    }
}
if (pg == null) { Console.Error.WriteLine("usage: --port N --pg CONNSTRING [--init FILE]"); return 2; }

ISqlEngine engine = new PgSqlEngine(pg);
if (init != null) await engine.RunScriptAsync(init, CancellationToken.None);
await new TdsServer(engine, port).RunAsync(CancellationToken.None);
return 0;
