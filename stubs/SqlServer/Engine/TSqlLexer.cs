// Stand-in for SQL Server: splits T-SQL text into tokens (comments dropped) for the translator.
using System.Text;

namespace SqlServerStandIn;

public enum TokKind { Word, Quoted, Variable, String, Number, Op }

/// <summary>A T-SQL token. Word: bare word as written; Quoted: the name inside [..] or "..";
/// Variable: @name or @@name; String: the decoded value; Number: as written; Op: punctuation.</summary>
public sealed record Token(TokKind Kind, string Text, bool NPrefix = false)
{
    public bool Is(string word) => Kind == TokKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => Kind == TokKind.Op && Text == op;
    public bool IsName => Kind is TokKind.Word or TokKind.Quoted;
    public override string ToString() => Kind switch
    {
        TokKind.Quoted => "[" + Text + "]",
        TokKind.String => (NPrefix ? "N'" : "'") + Text.Replace("'", "''") + "'",
        _ => Text
    };
}

public static class TSqlLexer
{
    public static List<Token> Tokenize(string sql)
    {
        var list = new List<Token>();
        int i = 0, n = sql.Length;
        while (i < n)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int depth = 0;
                do
                {
                    if (i + 1 < n && sql[i] == '/' && sql[i + 1] == '*') { depth++; i += 2; }
                    else if (i + 1 < n && sql[i] == '*' && sql[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (depth > 0 && i < n);
                continue;
            }
            if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'')
            {
                list.Add(new Token(TokKind.String, ReadQuoted(sql, ref i, 1, '\''), true));
                continue;
            }
            if (c == '\'') { list.Add(new Token(TokKind.String, ReadQuoted(sql, ref i, 0, '\''))); continue; }
            if (c == '[') { list.Add(new Token(TokKind.Quoted, ReadQuoted(sql, ref i, 0, ']'))); continue; }
            // Double quotes always give an identifier here, whatever SET QUOTED_IDENTIFIER says;
            // with it OFF, SQL Server reads them as string literals.
            if (c == '"') { list.Add(new Token(TokKind.Quoted, ReadQuoted(sql, ref i, 0, '"'))); continue; }
            if (c == '@')
            {
                int s = i++;
                while (i < n && (sql[i] == '@' || IsWordChar(sql[i]))) i++;
                list.Add(new Token(TokKind.Variable, sql[s..i]));
                continue;
            }
            // A binary constant such as 0x1F splits here into the number 0 and the word x1F,
            // whereas SQL Server reads it as one varbinary constant.
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
            {
                int s = i;
                while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+'))
                {
                    i += 2;
                    while (i < n && char.IsDigit(sql[i])) i++;
                }
                list.Add(new Token(TokKind.Number, sql[s..i]));
                continue;
            }
            if (IsWordChar(c) || c == '#')
            {
                int s = i;
                while (i < n && (IsWordChar(sql[i]) || sql[i] == '#' || sql[i] == '$')) i++;
                list.Add(new Token(TokKind.Word, sql[s..i]));
                continue;
            }
            if (i + 1 < n)
            {
                string two = sql.Substring(i, 2);
                if (two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "+=" or "-=" or "*=" or "/=" or "::")
                {
                    list.Add(new Token(TokKind.Op, two));
                    i += 2;
                    continue;
                }
            }
            list.Add(new Token(TokKind.Op, c.ToString()));
            i++;
        }
        return list;
    }

    static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    static string ReadQuoted(string sql, ref int i, int skip, char close)
    {
        i += skip + 1;
        var sb = new StringBuilder();
        while (i < sql.Length)
        {
            if (sql[i] == close)
            {
                if (i + 1 < sql.Length && sql[i + 1] == close) { sb.Append(close); i += 2; continue; }
                i++;
                return sb.ToString();
            }
            sb.Append(sql[i++]);
        }
        throw new TSqlException(105, "Unclosed quotation mark after the character string '" + sb + "'.");
    }
}

/// <summary>An error the stand-in raises itself, with the SQL Server error number it stands for.</summary>
public sealed class TSqlException(int number, string message, byte state = 1, byte @class = 16) : Exception(message)
{
    public int Number { get; } = number;
    public byte State { get; } = state;
    public byte Class { get; } = @class;
}
