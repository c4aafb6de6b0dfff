// Stand-in for SQL Server: splits a T-SQL batch into the statements the engine runs: control flow
// (IF/ELSE, BEGIN/END), variables (DECLARE, SET, SELECT @v =), THROW, EXEC, and plain SQL statements.
namespace SqlServerStandIn;

/// <summary>A run of tokens [Start, End) of a batch.</summary>
public readonly record struct Span(List<Token> T, int Start, int End)
{
    public int Count => End - Start;
    public Token this[int i] => T[Start + i];
    public Span Sub(int from, int to) => new(T, Start + from, Start + to);
    public IEnumerable<Token> Tokens { get { for (int i = Start; i < End; i++) yield return T[i]; } }
    public override string ToString() => string.Join(" ", Tokens);
}

public abstract record Stmt;
public sealed record BlockStmt(List<Stmt> Body) : Stmt;
public sealed record IfStmt(Span Cond, Stmt Then, Stmt? Else) : Stmt;
public sealed record DeclareStmt(List<(string Name, TypeSpec Type, Span? Init)> Vars) : Stmt;
public sealed record SetVarStmt(string Name, Span Expr) : Stmt;
public sealed record SetOptionStmt(string Option, bool On) : Stmt;
public sealed record ThrowStmt(List<Span> Args) : Stmt;
public sealed record ExecProcStmt(string? ResultVar, string Proc, List<(string? Name, Span Value)> Args) : Stmt;
public sealed record ExecStringStmt(Span Expr) : Stmt;
public sealed record ReturnStmt : Stmt;
/// <summary>A statement PostgreSQL runs after translation (SELECT, INSERT, UPDATE, DELETE, MERGE, DDL).</summary>
public sealed record SqlStmt(Span Tokens) : Stmt
{
    public string Kind => Tokens[0].Text.ToUpperInvariant();
}

public static class TSqlBatchParser
{
    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "SET", "DECLARE", "IF", "BEGIN", "EXEC", "EXECUTE",
        "THROW", "RETURN", "PRINT", "CREATE", "ALTER", "DROP", "TRUNCATE", "WHILE"
    };

    public static List<Stmt> Parse(string sql)
    {
        var toks = TSqlLexer.Tokenize(sql);
        int i = 0;
        var list = new List<Stmt>();
        while (true)
        {
            while (i < toks.Count && toks[i].IsOp(";")) i++;
            if (i >= toks.Count) break;
            list.Add(ParseStatement(toks, ref i));
        }
        return list;
    }

    static Exception Syntax(List<Token> t, int i) =>
        new TSqlException(102, $"Incorrect syntax near '{(i < t.Count ? t[i].ToString() : "end of batch")}'.", 1, 15);

    static Stmt ParseStatement(List<Token> t, ref int i)
    {
        while (i < t.Count && t[i].IsOp(";")) i++;
        if (i >= t.Count) throw Syntax(t, i);
        var first = t[i];
        if (first.Is("IF"))
        {
            int s = ++i;
            int e = FindEnd(t, i, null, condition: true);
            var cond = new Span(t, s, e);
            i = e;
            var then = ParseStatement(t, ref i);
            int j = i;
            while (j < t.Count && t[j].IsOp(";")) j++;
            Stmt? els = null;
            if (j < t.Count && t[j].Is("ELSE")) { i = j + 1; els = ParseStatement(t, ref i); }
            return new IfStmt(cond, then, els);
        }
        // BEGIN TRY, BEGIN TRAN and BEGIN TRANSACTION are not opened as blocks here. They fall to
        // the plain SqlStmt branch, so TRY...CATCH is not parsed as the paired structure SQL
        // Server runs.
        if (first.Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION") || t[i + 1].Is("TRY"))))
        {
            i++;
            var body = new List<Stmt>();
            while (true)
            {
                while (i < t.Count && t[i].IsOp(";")) i++;
                if (i >= t.Count) throw Syntax(t, i);
                if (t[i].Is("END")) { i++; break; }
                body.Add(ParseStatement(t, ref i));
            }
            return new BlockStmt(body);
        }
        if (first.Is("DECLARE"))
        {
            i++;
            var vars = new List<(string, TypeSpec, Span?)>();
            int end = FindEnd(t, i, "DECLARE");
            while (i < end)
            {
                if (t[i].Kind != TokKind.Variable) throw Syntax(t, i);
                string name = t[i++].Text;
                if (i < end && t[i].Is("AS")) i++;
                // A table variable (DECLARE @t TABLE (...)) is not supported. TABLE and its column
                // list go to TypeSpec.Parse, which fails on them, whereas SQL Server accepts the
                // declaration.
                var type = ParseType(t, ref i);
                Span? init = null;
                if (i < end && t[i].IsOp("="))
                {
                    int s = ++i;
                    i = NextComma(t, i, end);
                    init = new Span(t, s, i);
                }
                vars.Add((name, type, init));
                if (i < end && t[i].IsOp(",")) i++;
            }
            Skip(t, ref i);
            return new DeclareStmt(vars);
        }
        if (first.Is("SET"))
        {
            if (i + 1 < t.Count && t[i + 1].Kind == TokKind.Variable)
            {
                string name = t[i + 1].Text;
                i += 2;
                // Compound assignment such as SET @n += 1 is rejected here with error 102, because
                // only a plain = is taken after the variable; SQL Server accepts the compound
                // operators.
                if (i >= t.Count || !t[i].IsOp("=")) throw Syntax(t, i);
                int s = ++i;
                int e = FindEnd(t, i, "SET");
                i = e;
                Skip(t, ref i);
                return new SetVarStmt(name, new Span(t, s, e));
            }
            int end = FindEnd(t, i + 1, "SET");
            string opt = string.Join(" ", new Span(t, i + 1, end - 1).Tokens.Select(x => x.Text.ToUpperInvariant()));
            bool on = end - 1 > i && t[end - 1].Is("ON");
            i = end;
            Skip(t, ref i);
            return new SetOptionStmt(opt, on);
        }
        if (first.Is("THROW"))
        {
            int end = FindEnd(t, i + 1, "THROW");
            var args = SplitCommas(new Span(t, i + 1, end));
            i = end;
            Skip(t, ref i);
            return new ThrowStmt(args);
        }
        if (first.Is("RETURN"))
        {
            i = FindEnd(t, i + 1, "RETURN");
            Skip(t, ref i);
            return new ReturnStmt();
        }
        if (first.Is("EXEC") || first.Is("EXECUTE"))
        {
            int end = FindEnd(t, i + 1, "EXEC");
            int j = i + 1;
            i = end;
            Skip(t, ref i);
            if (j < end && t[j].IsOp("(")) return new ExecStringStmt(new Span(t, j + 1, end - 1));
            string? result = null;
            if (j + 1 < end && t[j].Kind == TokKind.Variable && t[j + 1].IsOp("=")) { result = t[j].Text; j += 2; }
            var proc = new List<string>();
            while (j < end && (t[j].IsName || t[j].IsOp(".")))
            {
                if (t[j].IsName) proc.Add(t[j].Text);
                j++;
            }
            var args = new List<(string?, Span)>();
            foreach (var a in SplitCommas(new Span(t, j, end)))
            {
                if (a.Count >= 2 && a[0].Kind == TokKind.Variable && a[1].IsOp("=")) args.Add((a[0].Text, a.Sub(2, a.Count)));
                else args.Add((null, a));
            }
            return new ExecProcStmt(result, string.Join(".", proc), args);
        }
        // WHILE is in Starters but has no loop handling. WHILE ... becomes one plain SqlStmt that
        // ends at the next statement keyword, while SQL Server repeats the statement that follows
        // the condition.
        if (first.Kind == TokKind.Word && (Starters.Contains(first.Text) || first.Is("WITH")))
        {
            int s = i;
            int e = FindEnd(t, i + 1, first.Text.ToUpperInvariant());
            i = e;
            Skip(t, ref i);
            return new SqlStmt(new Span(t, s, e));
        }
        throw Syntax(t, i);
    }

    static void Skip(List<Token> t, ref int i)
    {
        if (i < t.Count && t[i].IsOp(";")) i++;
    }

    /// <summary>Parses a type name with optional (n), (max) or (p,s).</summary>
    public static TypeSpec ParseType(List<Token> t, ref int i)
    {
        if (i >= t.Count || !t[i].IsName) throw Syntax(t, i);
        string name = t[i++].Text;
        if (name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 1 < t.Count && t[i].IsOp(".")) { name = t[i + 1].Text; i += 2; }
        var args = new List<string>();
        if (i < t.Count && t[i].IsOp("("))
        {
            i++;
            while (i < t.Count && !t[i].IsOp(")")) { if (!t[i].IsOp(",")) args.Add(t[i].Text); i++; }
            i++;
        }
        return TypeSpec.Parse(name, args);
    }

    static int NextComma(List<Token> t, int i, int end)
    {
        int depth = 0, cases = 0;
        for (; i < end; i++)
        {
            var k = t[i];
            if (k.IsOp("(")) depth++;
            else if (k.IsOp(")")) depth--;
            else if (k.Is("CASE")) cases++;
            else if (k.Is("END") && cases > 0) cases--;
            else if (depth == 0 && cases == 0 && k.IsOp(",")) return i;
        }
        return end;
    }

    public static List<Span> SplitCommas(Span s)
    {
        var list = new List<Span>();
        int i = s.Start;
        while (i < s.End)
        {
            int c = NextComma(s.T, i, s.End);
            list.Add(new Span(s.T, i, c));
            i = c + 1;
        }
        return list;
    }

    /// <summary>Where a statement (or an IF condition) that starts before i ends: at ';', at END or ELSE
    /// outside CASE, or at a keyword that starts another statement where the current one cannot take it.</summary>
    static int FindEnd(List<Token> t, int i, string? kind, bool condition = false)
    {
        int depth = 0, cases = 0;
        bool setSeen = false, cteBody = false;
        for (; i < t.Count; i++)
        {
            var k = t[i];
            if (k.IsOp("(")) { depth++; continue; }
            if (k.IsOp(")")) { depth--; continue; }
            if (k.Kind != TokKind.Word && !k.IsOp(";")) continue;
            if (k.Is("CASE")) { cases++; continue; }
            if (k.Is("END") && cases > 0) { cases--; continue; }
            if (depth > 0) continue;
            if (k.IsOp(";")) return i;
            if (cases == 0 && (k.Is("END") || k.Is("ELSE"))) return i;
            if (condition)
            {
                if (Starters.Contains(k.Text)) return i;
                continue;
            }
            if (!Starters.Contains(k.Text)) continue;
            var prev = t[i - 1];
            string w = k.Text.ToUpperInvariant();
            switch (kind)
            {
                case "SELECT":
                    if (w == "SELECT" && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"))) continue;
                    break;
                case "WITH":
                    if (!cteBody && w is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "MERGE") { cteBody = true; kind = w; if (w == "UPDATE") setSeen = false; continue; }
                    break;
                case "INSERT":
                    if (w == "SELECT" || (w == "EXEC" || w == "EXECUTE")) { kind = "SELECT"; continue; }
                    break;
                case "UPDATE":
                    if (w == "SET" && !setSeen) { setSeen = true; continue; }
                    break;
                case "MERGE":
                    if (w is "UPDATE" or "INSERT" or "DELETE" or "SET") continue;
                    break;
                case "CREATE":
                case "ALTER":
                    if (w == "ALTER" && prev.Is("OR")) continue;
                    if (w == "DROP" && i + 1 < t.Count && t[i + 1].Is("COLUMN")) continue;
                    if (w is "SELECT") { kind = "SELECT"; continue; }
                    break;
                case "DELETE":
                    break;
            }
            return i;
        }
        return t.Count;
    }
}
