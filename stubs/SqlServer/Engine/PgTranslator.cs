// Stand-in for SQL Server: rewrites one T-SQL statement (token span) as PostgreSQL text. Names are
// folded to lower case and quoted; variables become $n parameters; T-SQL constructs become their
// PostgreSQL forms or calls of the helper functions PgSetup creates in the database.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>What the statement says about one result column: its spelled name and, where the
/// expression fixes it, its T-SQL type (a cast target, a variable, a column of a named table).</summary>
public sealed class ResultHint
{
    public string? Name;
    public TypeSpec? Type;
    public string? Var;
    public string? Table, Column;
    public bool Star;
}

/// <summary>A translated statement: the SQL for PostgreSQL, the variables its $n stand for, and
/// what the engine needs besides (result names/types, SELECT @v = targets, FOR JSON, DDL follow-ups).</summary>
public sealed class PgStatement
{
    public string Sql = "";
    public readonly List<string> Vars = new();
    public List<ResultHint>? Hints;
    public List<string>? AssignVars;
    public bool ForJson, JsonIncludeNulls, JsonWithoutArray;
    public readonly List<string> After = new();
    public string Kind = "";
    public string? ViewName, ViewSql;
    public bool Ddl;
}

public sealed class PgTranslator
{
    sealed class Scope
    {
        public string? Limit;
        public readonly List<string> LockOf = new();
        public bool Aggregate, Grouped, Distinct;
    }

    static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "NULL", "IS", "IN", "EXISTS", "BETWEEN", "LIKE", "AS", "ON",
        "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "CASE", "WHEN", "THEN", "ELSE", "END", "GROUP",
        "BY", "ORDER", "HAVING", "ASC", "DESC", "DISTINCT", "UNION", "ALL", "EXCEPT", "INTERSECT", "INSERT", "INTO",
        "VALUES", "UPDATE", "SET", "DELETE", "MERGE", "USING", "MATCHED", "WITH", "OVER", "PARTITION", "OFFSET",
        "FETCH", "ONLY", "DEFAULT", "PRIMARY", "KEY", "CONSTRAINT", "REFERENCES", "FOREIGN", "UNIQUE", "CHECK",
        "TABLE", "VIEW", "INDEX", "CREATE", "ALTER", "DROP", "ADD", "COLUMN", "TRUNCATE", "IF", "ESCAPE", "ANY",
        "SOME", "OUTPUT", "TOP", "PERCENT", "TIES", "APPLY", "FOR", "CASCADE", "NO", "ACTION", "ROWS", "NEXT"
    };

    static readonly HashSet<string> HintWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOLOCK", "UPDLOCK", "HOLDLOCK", "ROWLOCK", "PAGLOCK", "TABLOCK", "TABLOCKX", "XLOCK", "READPAST",
        "READCOMMITTED", "READUNCOMMITTED", "REPEATABLEREAD", "SERIALIZABLE", "NOWAIT", "INDEX", "FORCESEEK", "SNAPSHOT"
    };

    static readonly HashSet<string> PlainFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "COALESCE", "NULLIF", "UPPER", "LOWER", "LTRIM", "RTRIM", "TRIM", "ABS", "ROUND", "FLOOR", "CEILING",
        "REPLACE", "LEFT", "RIGHT", "CONCAT", "SUBSTRING", "ROW_NUMBER", "RANK", "DENSE_RANK", "POWER", "SQRT", "SIGN"
    };

    static readonly HashSet<string> SpecialFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "ISNULL", "GETDATE", "GETUTCDATE", "SYSDATETIME", "SYSUTCDATETIME", "CURRENT_TIMESTAMP", "DATEADD", "DATEDIFF",
        "DATEPART", "YEAR", "MONTH", "DAY", "DATETIMEFROMPARTS", "DATEFROMPARTS", "CAST", "TRY_CAST", "CONVERT",
        "TRY_CONVERT", "COUNT", "COUNT_BIG", "SUM", "AVG", "MIN", "MAX", "LEN", "JSON_VALUE", "ISJSON", "OBJECT_ID",
        "COL_LENGTH", "DB_NAME", "NEWID", "IIF", "CHARINDEX"
    };

    readonly List<Token> t;
    readonly Func<string, TypeSpec?> varType;
    readonly int[] match;
    StringBuilder o = new();
    PgStatement st = new();
    string? lastIdent;
    Dictionary<string, string>? renames;
    readonly Dictionary<string, string> fromTables = new(StringComparer.OrdinalIgnoreCase);
    string? targetTable;

    public PgTranslator(List<Token> tokens, Func<string, TypeSpec?> varType)
    {
        t = tokens;
        this.varType = varType;
        match = new int[t.Count];
        var stack = new Stack<int>();
        for (int i = 0; i < t.Count; i++)
        {
            match[i] = -1;
            if (t[i].IsOp("(")) stack.Push(i);
            else if (t[i].IsOp(")") && stack.Count > 0) { int j = stack.Pop(); match[j] = i; match[i] = j; }
        }
    }

    static TSqlException Unsupported(string what) => new(102, "The SQL Server stand-in does not support " + what + ".", 1, 15);

    int Match(int i) => match[i] >= 0 ? match[i] : throw new TSqlException(102, "Incorrect syntax near '('.", 1, 15);

    public static string Ident(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
    public static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

    void Out(string s)
    {
        if (s.Length == 0) return;
        if (o.Length > 0)
        {
            char last = o[^1];
            if (last != '(' && last != '.' && last != ' ' && s[0] != ')' && s[0] != ',' && s[0] != '.') o.Append(' ');
        }
        o.Append(s);
    }

    string Capture(Action a)
    {
        var save = o;
        o = new StringBuilder();
        a();
        var r = o.ToString();
        o = save;
        return r;
    }

    string Var(string name)
    {
        if (varType(name) is null) throw new TSqlException(137, $"Must declare the scalar variable \"{name}\".", 2, 15);
        int k = st.Vars.FindIndex(v => v.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (k < 0) { st.Vars.Add(name); k = st.Vars.Count - 1; }
        return "$" + (k + 1).ToString(CultureInfo.InvariantCulture);
    }

    static bool IsKeyword(Token k) => k.Kind == TokKind.Word && Keywords.Contains(k.Text);
    static bool IsIdentLike(Token k) => k.Kind == TokKind.Quoted || (k.Kind == TokKind.Word && !Keywords.Contains(k.Text));

    /// <summary>Index of the first depth-0 token in [i, end) that is one of the words, or end.</summary>
    int FindWord(int i, int end, params string[] words)
    {
        int cases = 0;
        for (; i < end; i++)
        {
            if (t[i].IsOp("(")) { i = Match(i); continue; }
            if (t[i].Is("CASE")) cases++;
            else if (t[i].Is("END") && cases > 0) cases--;
            else if (cases == 0 && t[i].Kind == TokKind.Word && words.Any(w => t[i].Is(w))) return i;
        }
        return end;
    }

    List<Span> Commas(int i, int end) => TSqlBatchParser.SplitCommas(new Span(t, i, end));

    // ---------------------------------------------------------------- statements

    public PgStatement Statement(Span s)
    {
        st = new PgStatement { Kind = s[0].Text.ToUpperInvariant() };
        int i = s.Start, end = s.End;
        switch (st.Kind)
        {
            case "SELECT":
            case "WITH":
                st.Sql = Query(i, end, true);
                break;
            case "INSERT": Insert(i, end); break;
            case "UPDATE": Update(i, end); break;
            case "DELETE": Delete(i, end); break;
            case "MERGE":
                {
                    i++;
                    if (t[i].Is("INTO")) i++;
                    st.Sql = "MERGE INTO " + Query(i, end, false);
                    break;
                }
            case "TRUNCATE":
                {
                    i++;
                    if (t[i].Is("TABLE")) i++;
                    st.Sql = "TRUNCATE TABLE " + Ident(Name(ref i)) + " RESTART IDENTITY";
                    st.Ddl = true;
                    break;
                }
            case "CREATE": Create(i, end); break;
            case "ALTER": Alter(i, end); break;
            case "DROP":
                // DROP INDEX name ON table: PostgreSQL names the index alone.
                int on = t[i + 1].Is("INDEX") ? t.FindIndex(i, end - i, k => k.Is("ON")) : -1;
                st.Sql = Query(i, on > 0 ? on : end, false);
                st.Ddl = true;
                break;
            default: throw Unsupported("the statement " + st.Kind);
        }
        return st;
    }

    /// <summary>SELECT CAST(expr AS type) for evaluating a variable's value.</summary>
    public PgStatement Scalar(Span e, TypeSpec type)
    {
        st = new PgStatement { Kind = "SELECT" };
        st.Sql = "SELECT " + CastTo(Expr(e.Start, e.End), type);
        return st;
    }

    /// <summary>SELECT CASE WHEN cond THEN 1 ELSE 0 END for an IF condition.</summary>
    public PgStatement Condition(Span c)
    {
        st = new PgStatement { Kind = "SELECT" };
        st.Sql = "SELECT CASE WHEN " + Expr(c.Start, c.End) + " THEN 1 ELSE 0 END";
        return st;
    }

    static string CastTo(string e, TypeSpec type) =>
        type.Type == TSqlType.Bit ? "tsql_bit(" + e + ")" : "CAST(" + e + " AS " + type.Pg + ")";

    string Expr(int i, int end) => Capture(() => Walk(i, end, new Scope(), false));

    string Query(int i, int end, bool top) => Capture(() =>
    {
        var sc = new Scope();
        Walk(i, end, sc, top);
        if (sc.Limit != null) Out("LIMIT " + sc.Limit);
        if (sc.LockOf.Count > 0 && !sc.Aggregate && !sc.Grouped && !sc.Distinct) Out("FOR UPDATE OF " + string.Join(", ", sc.LockOf));
    });

    /// <summary>A table or view name at i (dbo. and brackets dropped), as written.</summary>
    string Name(ref int i)
    {
        string n = t[i].Text;
        i++;
        while (i + 1 < t.Count && t[i].IsOp(".") && t[i + 1].IsName) { n = t[i + 1].Text; i += 2; }
        return n;
    }

    void Insert(int i, int end)
    {
        i++;
        if (t[i].Is("INTO")) i++;
        string table = Name(ref i);
        targetTable = table;
        int outAt = FindWord(i, end, "OUTPUT");
        string? returning = null;
        if (outAt < end)
        {
            int outEnd = FindWord(outAt + 1, end, "VALUES", "SELECT", "DEFAULT");
            returning = Returning(outAt + 1, outEnd, Ident(table));
            st.Sql = "INSERT INTO " + Ident(table) + " " + Query(i, outAt, false) + " " + Query(outEnd, end, false) + returning;
            return;
        }
        st.Sql = "INSERT INTO " + Ident(table) + " " + Query(i, end, false);
    }

    string Returning(int i, int end, string targetRef)
    {
        renames = new(StringComparer.OrdinalIgnoreCase) { ["inserted"] = targetRef, ["deleted"] = targetRef };
        var hints = new List<ResultHint>();
        var parts = new List<string>();
        foreach (var item in Commas(i, end))
        {
            var (e, alias) = SplitAlias(item);
            parts.Add(Expr(e.Start, e.End) + (alias != null ? " AS " + Ident(alias) : ""));
            hints.Add(Hint(e, alias));
        }
        renames = null;
        st.Hints = hints;
        return " RETURNING " + string.Join(", ", parts);
    }

    sealed record FromItem(string Join, int RefStart, int RefEnd, int OnStart, int OnEnd, string? Table, string? Alias);

    List<FromItem> ParseFrom(int i, int end)
    {
        var items = new List<FromItem>();
        string join = "";
        while (i < end)
        {
            int refStart = i, refEnd = -1, onStart = -1, onEnd;
            int j = i;
            for (; j < end; j++)
            {
                var k = t[j];
                if (k.IsOp("(")) { j = Match(j); continue; }
                if (k.IsOp(",") || k.Is("JOIN") || k.Is("INNER") || k.Is("LEFT") || k.Is("RIGHT") || k.Is("FULL") || k.Is("CROSS")) break;
                if (k.Is("ON") && onStart < 0) { refEnd = j; onStart = j + 1; }
            }
            onEnd = j;
            if (refEnd < 0) refEnd = j;
            string? table = null, alias = null;
            int r = refStart;
            if (t[r].IsOp("(")) r = Match(r) + 1;
            else table = Name(ref r);
            if (r < refEnd && t[r].Is("AS")) r++;
            if (r < refEnd && IsIdentLike(t[r]) && !t[r].Is("WITH")) alias = t[r].Text;
            items.Add(new FromItem(join, refStart, refEnd, onStart, onStart < 0 ? -1 : onEnd, table, alias));
            if (j >= end) break;
            int js = j;
            if (t[j].IsOp(",")) { j++; }
            else { while (j < end && !t[j].Is("JOIN")) j++; j++; }
            join = string.Join(" ", t.GetRange(js, j - js).Select(x => x.Text.ToUpperInvariant()));
            i = j;
        }
        return items;
    }

    void Update(int i, int end)
    {
        int setAt = FindWord(i + 1, end, "SET");
        int tgt = i + 1;
        string target = Name(ref tgt);
        int outAt = FindWord(setAt + 1, end, "OUTPUT");
        int fromAt = FindWord(setAt + 1, end, "FROM");
        int whereAt = FindWord(setAt + 1, end, "WHERE");
        int optionAt = FindWord(setAt + 1, end, "OPTION");
        int assignEnd = new[] { outAt, fromAt, whereAt, optionAt }.Min();
        var conds = new List<string>();
        string header, targetRef, from = "";
        if (fromAt < end)
        {
            var items = ParseFrom(fromAt + 1, Math.Min(whereAt, optionAt));
            int idx = items.FindIndex(x => string.Equals(x.Alias ?? x.Table, target, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) idx = items.FindIndex(x => string.Equals(x.Table, target, StringComparison.OrdinalIgnoreCase));
            if (idx < 0 || items[idx].Table == null) throw Unsupported("this UPDATE ... FROM form");
            var me = items[idx];
            targetTable = me.Table;
            targetRef = Ident(me.Alias ?? me.Table!);
            header = "UPDATE " + Ident(me.Table!) + (me.Alias != null ? " AS " + Ident(me.Alias) : "");
            if (me.OnStart >= 0) conds.Add("(" + Expr(me.OnStart, me.OnEnd) + ")");
            var others = new List<string>();
            for (int k = 0; k < items.Count; k++)
            {
                if (k == idx) continue;
                var it = items[k];
                // Only inner and cross joins are accepted beside the target; SQL Server also runs
                // UPDATE ... FROM with outer joins.
                if (it.Join.Length > 0 && it.Join != "," && it.Join != "JOIN" && it.Join != "INNER JOIN" && !it.Join.StartsWith("CROSS", StringComparison.Ordinal))
                    throw Unsupported("outer joins in UPDATE ... FROM");
                others.Add(Query(it.RefStart, it.RefEnd, false));
                if (it.OnStart >= 0) conds.Add("(" + Expr(it.OnStart, it.OnEnd) + ")");
            }
            if (others.Count > 0) from = " FROM " + string.Join(", ", others);
        }
        else
        {
            targetTable = target;
            targetRef = Ident(target);
            header = "UPDATE " + Ident(target);
        }
        var sets = new List<string>();
        foreach (var a in Commas(setAt + 1, assignEnd))
        {
            int eq = -1;
            for (int k = a.Start; k < a.End; k++) if (t[k].IsOp("=") || t[k].IsOp("+=") || t[k].IsOp("-=")) { eq = k; break; }
            if (eq < 0) throw Unsupported("this SET clause");
            string col = Ident(t[eq - 1].Text);
            string rhs = Expr(eq + 1, a.End);
            sets.Add(t[eq].Text == "=" ? col + " = " + rhs : col + " = " + col + " " + t[eq].Text[0] + " (" + rhs + ")");
        }
        if (whereAt < end) conds.Add("(" + Expr(whereAt + 1, optionAt) + ")");
        string returning = outAt < end ? Returning(outAt + 1, Math.Min(fromAt, Math.Min(whereAt, optionAt)), targetRef) : "";
        st.Sql = header + " SET " + string.Join(", ", sets) + from + (conds.Count > 0 ? " WHERE " + string.Join(" AND ", conds) : "") + returning;
    }

    void Delete(int i, int end)
    {
        i++;
        if (t[i].Is("FROM")) i++;
        string table = Name(ref i);
        targetTable = table;
        int whereAt = FindWord(i, end, "WHERE");
        // DELETE with a second FROM (the joined form SQL Server accepts) is rejected here.
        if (FindWord(i, whereAt, "FROM") < whereAt) throw Unsupported("DELETE ... FROM ... JOIN");
        st.Sql = "DELETE FROM " + Ident(table) + (whereAt < end ? " WHERE " + Expr(whereAt + 1, end) : "");
    }

    // ---------------------------------------------------------------- DDL

    void Create(int i, int end)
    {
        st.Ddl = true;
        int j = i + 1;
        if (t[j].Is("OR") && t[j + 1].Is("ALTER")) j += 2;
        if (t[j].Is("TABLE")) { CreateTable(j + 1, end); return; }
        if (t[j].Is("VIEW")) { CreateView(j + 1, end); return; }
        bool unique = false;
        // CLUSTERED and NONCLUSTERED are read past and only UNIQUE is kept, so no index here
        // orders the table's rows the way a SQL Server clustered index does.
        while (t[j].Is("UNIQUE") || t[j].Is("CLUSTERED") || t[j].Is("NONCLUSTERED")) { unique |= t[j].Is("UNIQUE"); j++; }
        if (t[j].Is("INDEX")) { CreateIndex(j + 1, end, unique); return; }
        throw Unsupported("CREATE " + t[j].Text);
    }

    void Alter(int i, int end)
    {
        st.Ddl = true;
        if (t[i + 1].Is("VIEW")) { CreateView(i + 2, end); return; }
        if (!t[i + 1].Is("TABLE")) throw Unsupported("ALTER " + t[i + 1].Text);
        int j = i + 2;
        string table = Name(ref j);
        var parts = new List<string>();
        if (t[j].Is("ADD"))
        {
            foreach (var el in Commas(j + 1, end))
            {
                if (IsConstraintStart(t[el.Start])) parts.Add("ADD " + TableConstraint(el));
                else
                {
                    var (def, name, type) = ColumnDef(el);
                    parts.Add("ADD COLUMN " + def);
                    st.After.Add(ColumnComment(table, name, type));
                }
            }
        }
        else if (t[j].Is("ALTER") && t[j + 1].Is("COLUMN"))
        {
            int k = j + 2;
            string col = t[k++].Text;
            var type = TSqlBatchParser.ParseType(t, ref k);
            parts.Add($"ALTER COLUMN {Ident(col)} TYPE {type.Pg}{Collate(type)} USING {Ident(col)}::{type.Pg}");
            if (k < end && t[k].Is("NOT")) parts.Add($"ALTER COLUMN {Ident(col)} SET NOT NULL");
            else if (k < end && t[k].Is("NULL")) parts.Add($"ALTER COLUMN {Ident(col)} DROP NOT NULL");
            st.After.Add(ColumnComment(table, col, type));
        }
        else if (t[j].Is("DROP") && t[j + 1].Is("COLUMN"))
        {
            foreach (var el in Commas(j + 2, end)) parts.Add("DROP COLUMN " + Ident(t[el.Start].Text));
        }
        else parts.Add(Query(j, end, false));
        st.Sql = "ALTER TABLE " + Ident(table) + " " + string.Join(", ", parts);
    }

    /// <summary>Character columns take the case-insensitive collation PgSetup creates.</summary>
    static string Collate(TypeSpec type) =>
        type.Type is TSqlType.NVarChar or TSqlType.VarChar or TSqlType.NVarCharMax or TSqlType.VarCharMax ? " COLLATE tsql_ci" : "";

    static bool IsConstraintStart(Token k) =>
        k.Is("CONSTRAINT") || k.Is("PRIMARY") || k.Is("UNIQUE") || k.Is("FOREIGN") || k.Is("CHECK");

    static string Comment(string s) => Lit(s);

    static string ColumnComment(string table, string col, TypeSpec type) =>
        $"COMMENT ON COLUMN {Ident(table)}.{Ident(col)} IS {Comment(type.Decl + "|" + col)}";

    void CreateTable(int i, int end)
    {
        string table = Name(ref i);
        if (!t[i].IsOp("(")) throw Unsupported("this CREATE TABLE form");
        int close = Match(i);
        var defs = new List<string>();
        st.After.Add($"COMMENT ON TABLE {Ident(table)} IS {Comment(table)}");
        foreach (var el in Commas(i + 1, close))
        {
            if (IsConstraintStart(t[el.Start])) defs.Add(TableConstraint(el));
            else if (t[el.Start].Is("INDEX")) throw Unsupported("inline INDEX in CREATE TABLE");
            else
            {
                var (def, name, type) = ColumnDef(el);
                defs.Add(def);
                st.After.Add(ColumnComment(table, name, type));
            }
        }
        st.Sql = "CREATE TABLE " + Ident(table) + " (" + string.Join(", ", defs) + ")";
    }

    (string Def, string Name, TypeSpec Type) ColumnDef(Span d)
    {
        int i = d.Start, end = d.End;
        string name = t[i++].Text;
        if (t[i].Is("AS")) throw Unsupported("computed columns");
        var type = TSqlBatchParser.ParseType(t, ref i);
        // A COLLATE clause written on the column is skipped further down, so character columns
        // always get tsql_ci here, whereas SQL Server applies the collation the column names.
        var sb = new StringBuilder(Ident(name) + " " + type.Pg + Collate(type));
        // A column-level CONSTRAINT name is skipped along with its keyword, so the default, key or
        // check after it is created without that name, whereas SQL Server names the constraint as
        // written.
        while (i < end)
        {
            var k = t[i];
            if (k.Is("IDENTITY"))
            {
                string seed = "1", inc = "1";
                i++;
                if (i < end && t[i].IsOp("("))
                {
                    int c = Match(i);
                    var a = Commas(i + 1, c);
                    seed = string.Concat(a[0].Tokens.Select(x => x.Text));
                    if (a.Count > 1) inc = string.Concat(a[1].Tokens.Select(x => x.Text));
                    i = c + 1;
                }
                sb.Append($" GENERATED BY DEFAULT AS IDENTITY (START WITH {seed} INCREMENT BY {inc})");
            }
            else if (k.Is("NOT") && i + 1 < end && t[i + 1].Is("NULL")) { sb.Append(" NOT NULL"); i += 2; }
            else if (k.Is("NULL")) { sb.Append(" NULL"); i++; }
            else if (k.Is("CONSTRAINT")) i += 2;
            else if (k.Is("DEFAULT"))
            {
                i++;
                int s = i;
                if (t[i].IsOp("(")) i = Match(i) + 1;
                else if (i + 1 < end && t[i + 1].IsOp("(")) i = Match(i + 1) + 1;
                else if (t[i].IsOp("-")) i += 2;
                else i++;
                sb.Append(" DEFAULT " + Expr(s, i));
            }
            else if (k.Is("PRIMARY") || k.Is("UNIQUE"))
            {
                sb.Append(k.Is("PRIMARY") ? " PRIMARY KEY" : " UNIQUE");
                i += k.Is("PRIMARY") ? 2 : 1;
                while (i < end && (t[i].Is("CLUSTERED") || t[i].Is("NONCLUSTERED"))) i++;
            }
            else if (k.Is("CHECK"))
            {
                int c = Match(i + 1);
                sb.Append(" CHECK " + Expr(i + 1, c + 1));
                i = c + 1;
            }
            else if (k.Is("REFERENCES"))
            {
                int s = i;
                i++;
                Name(ref i);
                if (i < end && t[i].IsOp("(")) i = Match(i) + 1;
                while (i + 1 < end && t[i].Is("ON") && (t[i + 1].Is("DELETE") || t[i + 1].Is("UPDATE")))
                {
                    i += 2;
                    while (i < end && (t[i].Is("CASCADE") || t[i].Is("NO") || t[i].Is("ACTION") || t[i].Is("SET") || t[i].Is("NULL") || t[i].Is("DEFAULT"))) i++;
                }
                sb.Append(" " + Query(s, i, false));
            }
            else if (k.Is("COLLATE")) i += 2;
            else i++; // ROWGUIDCOL, SPARSE and the like change nothing here
        }
        return (sb.ToString(), name, type);
    }

    string TableConstraint(Span el)
    {
        int i = el.Start, end = el.End;
        string head = "";
        if (t[i].Is("CONSTRAINT")) { head = "CONSTRAINT " + Ident(t[i + 1].Text) + " "; i += 2; }
        if (t[i].Is("PRIMARY") || t[i].Is("UNIQUE"))
        {
            string kind = t[i].Is("PRIMARY") ? "PRIMARY KEY" : "UNIQUE";
            i += t[i].Is("PRIMARY") ? 2 : 1;
            while (t[i].Is("CLUSTERED") || t[i].Is("NONCLUSTERED")) i++;
            int c = Match(i);
            var cols = Commas(i + 1, c).Select(s => Ident(s[0].Text));
            return head + kind + " (" + string.Join(", ", cols) + ")";
        }
        int stop = FindWord(i, end, "WITH");
        return head + Query(i, stop, false);
    }

    void CreateIndex(int i, int end, bool unique)
    {
        string name = t[i++].Text;
        if (!t[i].Is("ON")) throw Unsupported("this CREATE INDEX form");
        i++;
        string table = Name(ref i);
        int c = Match(i);
        var cols = new List<string>();
        foreach (var s in Commas(i + 1, c))
            cols.Add(Ident(s[0].Text) + (s.Count > 1 && s[s.Count - 1].Is("DESC") ? " DESC" : ""));
        i = c + 1;
        var sb = new StringBuilder($"CREATE {(unique ? "UNIQUE " : "")}INDEX {Ident(name)} ON {Ident(table)} ({string.Join(", ", cols)})");
        if (i < end && t[i].Is("INCLUDE"))
        {
            int ic = Match(i + 1);
            sb.Append(" INCLUDE (" + string.Join(", ", Commas(i + 2, ic).Select(s => Ident(s[0].Text))) + ")");
            i = ic + 1;
        }
        if (i < end && t[i].Is("WHERE"))
        {
            int we = FindWord(i + 1, end, "WITH", "ON");
            sb.Append(" WHERE " + Expr(i + 1, we));
        }
        st.Sql = sb.ToString();
        st.After.Add($"COMMENT ON INDEX {Ident(name)} IS {Comment(name)}");
    }

    void CreateView(int i, int end)
    {
        string name = Name(ref i);
        if (t[i].IsOp("(")) throw Unsupported("view column lists");
        while (!t[i].Is("AS")) i++;
        string sql = Query(i + 1, end, true);
        st.Kind = "VIEW";
        st.ViewName = name;
        st.ViewSql = sql;
        st.Sql = "CREATE OR REPLACE VIEW " + Ident(name) + " AS " + sql;
    }

    // ---------------------------------------------------------------- the token walk

    void Walk(int i, int end, Scope sc, bool top)
    {
        while (i < end)
        {
            var k = t[i];
            switch (k.Kind)
            {
                case TokKind.Op:
                    if (k.Text == "(")
                    {
                        int j = Match(i);
                        if (j > i + 1 && (t[i + 1].Is("SELECT") || t[i + 1].Is("WITH"))) Out("(" + Query(i + 1, j, false) + ")");
                        else { Out("("); Walk(i + 1, j, sc, false); Out(")"); }
                        i = j + 1;
                        continue;
                    }
                    Out(k.Text switch { "!=" => "<>", "!<" => ">=", "!>" => "<=", _ => k.Text });
                    i++;
                    continue;
                case TokKind.Variable:
                    Out(Var(k.Text));
                    i++;
                    continue;
                case TokKind.String:
                    Out(Lit(k.Text));
                    i++;
                    continue;
                case TokKind.Number:
                    Out(k.Text);
                    i++;
                    continue;
            }
            // names and keywords
            bool callNext = i + 1 < end && t[i + 1].IsOp("(");
            if (k.Kind == TokKind.Word)
            {
                if (k.Is("SELECT")) { SelectClause(ref i, end, sc, top); top = false; continue; }
                if (k.Is("WITH") && callNext && i + 2 < end && t[i + 2].Kind == TokKind.Word && HintWords.Contains(t[i + 2].Text))
                {
                    int j = Match(i + 1);
                    // Of all the table hints only UPDLOCK and XLOCK have an effect (FOR UPDATE OF
                    // the last name, and only when the query has no aggregate, grouping or
                    // DISTINCT); NOLOCK, HOLDLOCK, READPAST and the rest are dropped, whereas SQL
                    // Server changes its locking or read behavior for them.
                    for (int h = i + 2; h < j; h++)
                        if ((t[h].Is("UPDLOCK") || t[h].Is("XLOCK")) && lastIdent != null && !sc.LockOf.Contains(lastIdent)) sc.LockOf.Add(lastIdent);
                    i = j + 1;
                    continue;
                }
                if ((k.Is("OUTER") || k.Is("CROSS")) && i + 1 < end && t[i + 1].Is("APPLY")) { Apply(ref i, end); continue; }
                if (k.Is("ORDER") && i + 1 < end && t[i + 1].Is("BY")) { OrderBy(ref i, end, sc); continue; }
                if (k.Is("FOR") && i + 1 < end && (t[i + 1].Is("JSON") || t[i + 1].Is("XML")))
                {
                    // FOR XML, which SQL Server supports, is rejected here.
                    if (t[i + 1].Is("XML")) throw Unsupported("FOR XML");
                    st.ForJson = true;
                    for (int h = i + 2; h < end; h++)
                    {
                        if (t[h].Is("INCLUDE_NULL_VALUES")) st.JsonIncludeNulls = true;
                        if (t[h].Is("WITHOUT_ARRAY_WRAPPER")) st.JsonWithoutArray = true;
                    }
                    i = end;
                    continue;
                }
                if (k.Is("BY") && i + 1 < end && (t[i + 1].Is("TARGET")) && i > 0 && t[i - 1].Is("MATCHED")) { i += 2; continue; }
                if (k.Is("LIKE")) { Out("~~~"); i++; continue; }
                if (k.Is("NOT") && i + 1 < end && t[i + 1].Is("LIKE")) { Out("!~~~"); i += 2; continue; }
                if (k.Is("ESCAPE")) throw Unsupported("LIKE ... ESCAPE");
                if (k.Is("GROUP")) sc.Grouped = true;
                if (callNext && SpecialFunctions.Contains(k.Text)) { Function(ref i, sc); continue; }
                if (callNext && PlainFunctions.Contains(k.Text))
                {
                    int j = Match(i + 1);
                    Out(k.Text.ToLowerInvariant() + "(");
                    Walk(i + 2, j, sc, false);
                    Out(")");
                    i = j + 1;
                    continue;
                }
                if (IsKeyword(k)) { Out(k.Text.ToUpperInvariant()); i++; continue; }
                if (k.Is("OPENJSON")) throw Unsupported("OPENJSON outside APPLY");
            }
            // a name: dbo. and sys. prefixes, inserted./deleted. in OUTPUT, else a quoted lower-case identifier
            if (i + 1 < end && t[i + 1].IsOp("."))
            {
                if (k.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase)) { i += 2; continue; }
                if (k.Text.Equals("sys", StringComparison.OrdinalIgnoreCase)) { Out("sys"); o.Append('.'); i += 2; continue; }
                if (renames != null && renames.TryGetValue(k.Text, out var r)) { Out(r); i++; continue; }
            }
            string id = Ident(k.Text);
            Out(id);
            lastIdent = id;
            i++;
        }
    }

    void SelectClause(ref int i, int end, Scope sc, bool top)
    {
        Out("SELECT");
        i++;
        if (t[i].Is("DISTINCT")) { Out("DISTINCT"); sc.Distinct = true; i++; }
        else if (t[i].Is("ALL")) i++;
        if (t[i].Is("TOP"))
        {
            i++;
            if (t[i].IsOp("(")) { int j = Match(i); sc.Limit = Expr(i + 1, j); i = j + 1; }
            else { sc.Limit = t[i].Kind == TokKind.Variable ? Var(t[i].Text) : t[i].Text; i++; }
            // TOP ... PERCENT, which SQL Server supports, is rejected here.
            if (t[i].Is("PERCENT")) throw Unsupported("TOP ... PERCENT");
            // WITH TIES is read past and only LIMIT n is emitted, so rows tied with the last one
            // on the ORDER BY keys are left out, whereas SQL Server returns them.
            if (t[i].Is("WITH") && t[i + 1].Is("TIES")) i += 2;
        }
        int listEnd = FindWord(i, end, "FROM", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "FOR", "INTO", "OPTION");
        // SELECT ... INTO a new table, which SQL Server supports, is rejected here.
        if (listEnd < end && t[listEnd].Is("INTO")) throw Unsupported("SELECT ... INTO");
        var hints = top ? new List<ResultHint>() : null;
        if (top) FromTables(listEnd, end);
        bool first = true;
        foreach (var item in Commas(i, listEnd))
        {
            if (!first) o.Append(',');
            first = false;
            if (item.Count > 2 && item[0].Kind == TokKind.Variable && item[1].IsOp("="))
            {
                var vt = varType(item[0].Text) ?? throw new TSqlException(137, $"Must declare the scalar variable \"{item[0].Text}\".", 2, 15);
                (st.AssignVars ??= new()).Add(item[0].Text);
                Out(CastTo(Expr(item.Start + 2, item.End), vt));
                continue;
            }
            var (e, alias) = SplitAlias(item);
            Walk(e.Start, e.End, sc, false);
            if (alias != null) Out("AS " + Ident(alias));
            hints?.Add(Hint(e, alias));
        }
        if (top) st.Hints = hints;
        i = listEnd;
    }

    /// <summary>The tables the FROM clause at i names, by alias (or by name when it has none).</summary>
    void FromTables(int i, int end)
    {
        fromTables.Clear();
        if (i >= end || !t[i].Is("FROM")) return;
        int stop = FindWord(i + 1, end, "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "FOR", "OPTION");
        for (int k = i; k < stop; k++)
        {
            if (t[k].IsOp("(")) { k = Match(k); continue; }
            if (!(t[k].Is("FROM") || t[k].Is("JOIN") || t[k].IsOp(",")) || k + 1 >= stop || !t[k + 1].IsName) continue;
            int j = k + 1;
            string table = Name(ref j);
            if (j < stop && t[j].Is("AS")) j++;
            string alias = j < stop && IsIdentLike(t[j]) && !t[j].Is("WITH") ? t[j].Text : table;
            fromTables[alias] = table;
        }
    }

    (Span Expr, string? Alias) SplitAlias(Span item)
    {
        int n = item.Count;
        if (n >= 3 && item[n - 2].Is("AS") && (item[n - 1].IsName || item[n - 1].Kind == TokKind.String))
            return (item.Sub(0, n - 2), item[n - 1].Text);
        if (n >= 3 && IsIdentLike(item[0]) && item[1].IsOp("="))
            return (item.Sub(2, n), item[0].Text);
        if (n >= 2 && IsIdentLike(item[n - 1]))
        {
            var p = item[n - 2];
            if (p.IsOp(")") || p.Kind is TokKind.Quoted or TokKind.String or TokKind.Number or TokKind.Variable || p.Is("END") || IsIdentLike(p))
                return (item.Sub(0, n - 1), item[n - 1].Text);
        }
        return (item, null);
    }

    ResultHint Hint(Span e, string? alias)
    {
        var h = new ResultHint();
        int n = e.Count;
        if (e[n - 1].IsOp("*")) { h.Star = true; return h; }
        bool colRef = e[0].IsName;
        for (int k = 1; k < n && colRef; k++) colRef = k % 2 == 1 ? e[k].IsOp(".") : e[k].IsName;
        colRef &= n % 2 == 1;
        h.Name = alias ?? (colRef ? e[n - 1].Text : "");
        if (colRef && n == 3 && renames != null && renames.ContainsKey(e[0].Text)) { h.Table = targetTable; h.Column = e[2].Text; }
        TypeOf(e, h);
        return h;
    }

    /// <summary>Fills the hint's type where the expression fixes it the way SQL Server types it.</summary>
    void TypeOf(Span e, ResultHint h)
    {
        int n = e.Count;
        if (n == 1 && e[0].Kind == TokKind.Variable) { h.Var = e[0].Text; return; }
        if (n < 3 || e[0].Kind != TokKind.Word || !e[1].IsOp("(") || match[e.Start + 1] != e.End - 1) return;
        string f = e[0].Text.ToUpperInvariant();
        var args = Commas(e.Start + 2, e.End - 1);
        switch (f)
        {
            case "CAST":
            case "TRY_CAST":
                {
                    int asAt = LastAs(e.Start + 2, e.End - 1);
                    int k = asAt + 1;
                    h.Type = TSqlBatchParser.ParseType(t, ref k);
                    break;
                }
            case "CONVERT":
            case "TRY_CONVERT":
                {
                    int k = args[0].Start;
                    h.Type = TSqlBatchParser.ParseType(t, ref k);
                    break;
                }
            case "ISNULL":
                {
                    // ISNULL takes the type of its first argument: a cast, a variable or a table column
                    var a = args[0];
                    var inner = new ResultHint();
                    TypeOf(a, inner);
                    h.Type = inner.Type;
                    h.Var = inner.Var;
                    string? table = null;
                    if (a.Count == 1 && a[0].IsName && fromTables.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1) table = fromTables.Values.First();
                    else if (a.Count == 3 && a[0].IsName && a[1].IsOp(".") && a[2].IsName) fromTables.TryGetValue(a[0].Text, out table);
                    if (table != null) { h.Table = table; h.Column = a[a.Count - 1].Text; }
                    break;
                }
            case "OBJECT_ID": case "COUNT": case "DATEDIFF": case "DATEPART": case "ISJSON": h.Type = TypeSpec.Int; break;
            case "COL_LENGTH": h.Type = TypeSpec.Parse("smallint", Array.Empty<string>()); break;
            case "DB_NAME": h.Type = TypeSpec.NVarChar(128); break;
            case "GETDATE": h.Type = TypeSpec.DateTime; break;
            case "SYSUTCDATETIME": case "SYSDATETIME": h.Type = TypeSpec.DateTime2; break;
            case "JSON_VALUE": h.Type = TypeSpec.NVarChar(4000); break;
            case "COUNT_BIG": h.Type = TypeSpec.BigInt; break;
        }
    }

    int LastAs(int i, int end)
    {
        int at = -1;
        for (int k = i; k < end; k++)
        {
            if (t[k].IsOp("(")) { k = Match(k); continue; }
            if (t[k].Is("AS")) at = k;
        }
        return at >= 0 ? at : throw new TSqlException(102, "Incorrect syntax near 'CAST'.", 1, 15);
    }

    void OrderBy(ref int i, int end, Scope sc)
    {
        Out("ORDER BY");
        i += 2;
        int clauseEnd = FindWord(i, end, "OFFSET", "FOR", "OPTION", "UNION", "EXCEPT", "INTERSECT");
        bool first = true;
        foreach (var item in Commas(i, clauseEnd))
        {
            if (!first) o.Append(',');
            first = false;
            int e = item.End;
            bool desc = false;
            if (item.Count > 1 && (t[e - 1].Is("ASC") || t[e - 1].Is("DESC"))) { desc = t[e - 1].Is("DESC"); e--; }
            Walk(item.Start, e, sc, false);
            Out(desc ? "DESC NULLS LAST" : "ASC NULLS FIRST");
        }
        i = clauseEnd;
    }

    void Apply(ref int i, int end)
    {
        bool outer = t[i].Is("OUTER");
        i += 2;
        string sub;
        if (t[i].IsOp("("))
        {
            int j = Match(i);
            sub = "(" + Query(i + 1, j, false) + ")";
            i = j + 1;
        }
        else if (t[i].Is("OPENJSON")) sub = OpenJson(ref i, end);
        else throw Unsupported("APPLY of a function");
        if (i < end && t[i].Is("AS")) i++;
        if (i >= end || !IsIdentLike(t[i])) throw Unsupported("APPLY without an alias");
        string alias = Ident(t[i++].Text);
        Out((outer ? "LEFT JOIN LATERAL " : "CROSS JOIN LATERAL ") + sub + " AS " + alias + (outer ? " ON TRUE" : ""));
    }

    string OpenJson(ref int i, int end)
    {
        int j = Match(i + 1);
        var args = Commas(i + 2, j);
        if (args.Count > 1) throw Unsupported("OPENJSON with a path");
        string src = Expr(args[0].Start, args[0].End);
        i = j + 1;
        if (!(i < end && t[i].Is("WITH") && t[i + 1].IsOp("("))) throw Unsupported("OPENJSON without WITH");
        int c = Match(i + 1);
        var cols = new List<string>();
        foreach (var d in Commas(i + 2, c))
        {
            string name = d[0].Text;
            int k = d.Start + 1;
            var type = TSqlBatchParser.ParseType(t, ref k);
            string path = k < d.End && t[k].Kind == TokKind.String ? t[k].Text : "$." + name;
            if (k + 1 < d.End && t[k + 1].Is("AS")) throw Unsupported("OPENJSON ... AS JSON");
            cols.Add(CastTo("json_value(\"__j\".\"v\", " + Lit(path) + ")", type) + " AS " + Ident(name));
        }
        i = c + 1;
        return "(SELECT " + string.Join(", ", cols) + " FROM openjson_rows(" + src + ") AS \"__j\"(\"v\"))";
    }

    static string DatePart(Token k)
    {
        string p = k.Text.ToLowerInvariant();
        return p switch
        {
            "yy" or "yyyy" or "year" => "year",
            "qq" or "q" or "quarter" => "quarter",
            "mm" or "m" or "month" => "month",
            "dy" or "y" or "dayofyear" => "dayofyear",
            "dd" or "d" or "day" => "day",
            "wk" or "ww" or "week" => "week",
            "dw" or "w" or "weekday" => "weekday",
            "hh" or "hour" => "hour",
            "mi" or "n" or "minute" => "minute",
            "ss" or "s" or "second" => "second",
            "ms" or "millisecond" => "millisecond",
            _ => throw new TSqlException(155, $"'{k.Text}' is not a recognized datepart option.", 1, 15)
        };
    }

    void Function(ref int i, Scope sc)
    {
        string f = t[i].Text.ToUpperInvariant();
        int at = i, j = Match(i + 1);
        var args = Commas(i + 2, j);
        string A(int n) => Expr(args[n].Start, args[n].End);
        string All() => Capture(() => Walk(at + 2, j, sc, false));
        bool over = j + 1 < t.Count && t[j + 1].Is("OVER");
        string r;
        switch (f)
        {
            case "ISNULL": r = "COALESCE(" + All() + ")"; break;
            case "GETDATE": case "CURRENT_TIMESTAMP": r = "getdate()"; break;
            case "GETUTCDATE": r = "getutcdate()"; break;
            case "SYSDATETIME": r = "sysdatetime()"; break;
            case "SYSUTCDATETIME": r = "sysutcdatetime()"; break;
            case "DATEADD": r = $"dateadd('{DatePart(args[0][0])}', {A(1)}, {A(2)})"; break;
            case "DATEDIFF": r = $"datediff('{DatePart(args[0][0])}', {A(1)}, {A(2)})"; break;
            case "DATEPART": r = $"datepart('{DatePart(args[0][0])}', {A(1)})"; break;
            case "YEAR": case "MONTH": case "DAY": r = $"datepart('{f.ToLowerInvariant()}', {A(0)})"; break;
            case "DATETIMEFROMPARTS": r = "datetimefromparts(" + All() + ")"; break;
            case "DATEFROMPARTS": r = "make_date(" + All() + ")"; break;
            case "CAST":
            case "TRY_CAST":
                {
                    int asAt = LastAs(i + 2, j);
                    int k = asAt + 1;
                    var type = TSqlBatchParser.ParseType(t, ref k);
                    r = Cast(Expr(i + 2, asAt), type, f == "TRY_CAST");
                    break;
                }
            case "CONVERT":
            case "TRY_CONVERT":
                {
                    int k = args[0].Start;
                    var type = TSqlBatchParser.ParseType(t, ref k);
                    r = Cast(A(1), type, f == "TRY_CONVERT");
                    break;
                }
            case "COUNT":
            case "COUNT_BIG":
                sc.Aggregate = true;
                r = f == "COUNT" && !over ? "CAST(count(" + All() + ") AS integer)" : "count(" + All() + ")";
                break;
            case "SUM": sc.Aggregate = true; r = "tsum(" + All() + ")"; break;
            case "AVG": sc.Aggregate = true; r = "tavg(" + All() + ")"; break;
            case "MIN": case "MAX": sc.Aggregate = true; r = f.ToLowerInvariant() + "(" + All() + ")"; break;
            case "LEN": r = "length(rtrim(" + A(0) + "))"; break;
            // CHARINDEX's optional third argument (the start position) is ignored, so the search
            // always starts at the first character, whereas SQL Server starts at the position
            // given.
            case "CHARINDEX": r = $"strpos({A(1)}, {A(0)})"; break;
            case "JSON_VALUE": r = "json_value(" + All() + ")"; break;
            case "ISJSON": r = "isjson(" + All() + ")"; break;
            case "OBJECT_ID": r = "object_id(" + All() + ")"; break;
            case "COL_LENGTH": r = "col_length(" + All() + ")"; break;
            // Any argument is dropped and the current database's name is returned, whereas SQL
            // Server's DB_NAME(id) returns the name of the database with that id.
            case "DB_NAME": r = "db_name()"; break;
            case "NEWID": r = "gen_random_uuid()"; break;
            case "IIF": r = $"CASE WHEN {A(0)} THEN {A(1)} ELSE {A(2)} END"; break;
            default: throw Unsupported(f);
        }
        Out(r);
        i = j + 1;
    }

    static string Cast(string e, TypeSpec type, bool isTry)
    {
        if (!isTry) return CastTo(e, type);
        string? fn = type.Type switch
        {
            TSqlType.Bit => "try_bit",
            TSqlType.TinyInt or TSqlType.SmallInt => "try_int2",
            TSqlType.Int => "try_int4",
            TSqlType.BigInt => "try_int8",
            TSqlType.Decimal or TSqlType.Money => "try_numeric",
            TSqlType.Float or TSqlType.Real => "try_float8",
            TSqlType.DateTime or TSqlType.DateTime2 => type.Pg == "timestamptz" ? "try_timestamptz" : "try_timestamp",
            TSqlType.Date => "try_date",
            TSqlType.UniqueIdentifier => "try_uuid",
            _ => null
        };
        return fn == null ? "CAST(" + e + " AS " + type.Pg + ")" : "CAST(" + fn + "(" + e + ") AS " + type.Pg + ")";
    }
}
