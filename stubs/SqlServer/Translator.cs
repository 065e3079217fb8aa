// Stand-in for SQL Server: turns the T-SQL that this project and Entity Framework 6 send into
// PostgreSQL, as far as they use it. Identifiers are folded to lower case and strings are citext,
// so names and comparisons ignore case as SQL Server's default collation does.
using System.Text;

namespace SqlServerStandIn;

public enum Kind { Word, Bracket, String, Number, Hex, Param, SysVar, Punct }

public record Token(Kind Kind, string Text)
{
    public bool Is(string word) => Kind == Kind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsPunct(string p) => Kind == Kind.Punct && Text == p;
    public bool IsName => Kind == Kind.Bracket || Kind == Kind.Word;
}

/// <summary>One PostgreSQL statement: its text with $n placeholders, the T-SQL parameter behind
/// each, and the names as the T-SQL spelled them, which its result columns keep.</summary>
public record Statement(string Sql, List<string> Parameters, string Verb, Dictionary<string, string> Names);

public static class Translator
{
    /// <summary>
    /// Only these type names are mapped, and a length such as nvarchar(256) is dropped. Columns
    /// therefore accept values of any length, where SQL Server refuses values longer than the
    /// declared size.
    /// </summary>
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["nvarchar"] = "citext", ["varchar"] = "citext", ["bit"] = "boolean", ["datetime"] = "timestamp(3)",
        ["datetime2"] = "timestamp", ["varbinary"] = "bytea", ["int"] = "integer", ["bigint"] = "bigint",
    };

    private static readonly HashSet<string> Splitters = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "EXEC", "EXECUTE", "CREATE", "DROP", "ALTER", "DECLARE", "TRUNCATE"
    };

    public static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(sql, i + 1, '-')) { while (i < sql.Length && sql[i] != '\n') i++; continue; }
            if (c == '/' && At(sql, i + 1, '*'))
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                continue;
            }
            if ((c == 'N' || c == 'n') && At(sql, i + 1, '\'')) { i++; c = '\''; }
            if (c == '\'')
            {
                var start = i++;
                while (i < sql.Length && !(sql[i] == '\'' && !At(sql, i + 1, '\''))) i += sql[i] == '\'' ? 2 : 1;
                tokens.Add(new Token(Kind.String, sql.Substring(start, Math.Min(i + 1, sql.Length) - start)));
                i++;
                continue;
            }
            if (c == '[' || c == '"')
            {
                var close = c == '[' ? ']' : '"';
                var name = new StringBuilder();
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == close)
                    {
                        if (At(sql, i + 1, close)) { name.Append(close); i += 2; continue; }
                        break;
                    }
                    name.Append(sql[i++]);
                }
                i++;
                tokens.Add(new Token(Kind.Bracket, name.ToString()));
                continue;
            }
            if (c == '0' && (At(sql, i + 1, 'x') || At(sql, i + 1, 'X')))
            {
                var start = i;
                i += 2;
                while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                tokens.Add(new Token(Kind.Hex, sql.Substring(start + 2, i - start - 2)));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
            {
                var start = i;
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.' || sql[i] == 'e' || sql[i] == 'E')) i++;
                tokens.Add(new Token(Kind.Number, sql.Substring(start, i - start)));
                continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
            {
                var start = i;
                var kind = c == '@' ? (At(sql, i + 1, '@') ? Kind.SysVar : Kind.Param) : Kind.Word;
                i += kind == Kind.SysVar ? 2 : 1;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$' || sql[i] == '#' || sql[i] == '@')) i++;
                var text = sql.Substring(start, i - start);
                tokens.Add(new Token(kind, kind == Kind.Param ? text[1..] : text));
                continue;
            }
            var two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
            if (two is "<>" or "<=" or ">=" or "!=" or "::" or "||")
            {
                tokens.Add(new Token(Kind.Punct, two));
                i += 2;
                continue;
            }
            tokens.Add(new Token(Kind.Punct, c.ToString()));
            i++;
        }
        return tokens;
    }

    private static bool At(string s, int i, char c) => i < s.Length && s[i] == c;

    /// <summary>Splits a batch into statements: at semicolons and where a new statement begins, as
    /// T-SQL allows statements with nothing between them. A procedure takes the rest of its batch.</summary>
    public static List<List<Token>> Split(List<Token> tokens)
    {
        var statements = new List<List<Token>>();
        var current = new List<Token>();
        var depth = 0;
        var valuesSeen = false;
        foreach (var token in tokens)
        {
            // A procedure takes the rest of its batch, and an IF runs to the next semicolon.
            var procedure = (current.Count > 1 && current[0].Is("CREATE") && (current[1].Is("PROCEDURE") || current[1].Is("PROC")))
                            || (current.Count > 0 && current[0].Is("IF"));
            if (!procedure && depth == 0)
            {
                if (token.IsPunct(";"))
                {
                    Flush();
                    continue;
                }
                if (current.Count > 0 && token.Kind == Kind.Word && Splitters.Contains(token.Text) && StartsStatement(token, current, valuesSeen))
                {
                    Flush();
                }
            }
            if (token.IsPunct("(")) depth++;
            if (token.IsPunct(")")) depth--;
            if (token.Is("VALUES")) valuesSeen = true;
            current.Add(token);
        }
        Flush();
        return statements;

        void Flush()
        {
            if (current.Count > 0) statements.Add(current);
            current = new List<Token>();
            valuesSeen = false;
        }
    }

    /// <summary>IF condition statement [ELSE statement]: the condition as a query that gives 1
    /// or 0, and the statements of each branch.</summary>
    public static (List<Token> Test, List<List<Token>> Then, List<List<Token>> Else) If(List<Token> t)
    {
        var depth = 0;
        int start = -1, otherwise = t.Count;
        for (var i = 1; i < t.Count; i++)
        {
            if (t[i].IsPunct("(")) depth++;
            if (t[i].IsPunct(")")) depth--;
            if (depth != 0) continue;
            if (start < 0 && t[i].Kind == Kind.Word && Splitters.Contains(t[i].Text)) start = i;
            if (start >= 0 && t[i].Is("ELSE")) { otherwise = i; break; }
        }
        var test = new List<Token> { new(Kind.Word, "SELECT"), new(Kind.Word, "CASE"), new(Kind.Word, "WHEN") };
        test.AddRange(t.GetRange(1, start - 1));
        test.AddRange(new Token[] { new(Kind.Word, "THEN"), new(Kind.Number, "1"), new(Kind.Word, "ELSE"), new(Kind.Number, "0"), new(Kind.Word, "END") });
        var elseBranch = otherwise < t.Count ? Split(t.GetRange(otherwise + 1, t.Count - otherwise - 1)) : new List<List<Token>>();
        return (test, Split(t.GetRange(start, otherwise - start)), elseBranch);
    }

    private static bool StartsStatement(Token token, List<Token> current, bool valuesSeen)
    {
        var previous = current[^1];
        var first = current[0];
        if (token.Is("SELECT"))
        {
            return !(previous.Is("UNION") || previous.Is("ALL") || previous.Is("EXCEPT") || previous.Is("INTERSECT"))
                   && !(first.Is("INSERT") && !valuesSeen);
        }
        if (token.Is("DELETE") || token.Is("UPDATE")) return !previous.Is("ON");
        if (token.Is("DROP") || token.Is("CREATE")) return !first.Is("ALTER");
        return true;
    }

    /// <summary>Translates one statement. Each @name becomes a $n placeholder, numbered in the
    /// order of first use, and Parameters lists the names; rowCount is the count of the statement
    /// before, which @@ROWCOUNT reads.</summary>
    public static Statement Translate(List<Token> t, long rowCount)
    {
        var used = new List<string>();
        string Placeholder(string name)
        {
            var index = used.FindIndex(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) { used.Add(name); index = used.Count - 1; }
            return "$" + (index + 1);
        }

        var names = new Dictionary<string, string>();
        foreach (var name in t.Where(x => x.IsName)) names[name.Text.ToLowerInvariant()] = name.Text;
        var verb = t[0].Text.ToUpperInvariant();
        if ((t[0].Is("EXEC") || t[0].Is("EXECUTE")) && t.Count > 1) return new Statement(Call(t, Placeholder, rowCount), used, "CALL", names);
        if (t.Count > 2 && t[0].Is("CREATE") && (t[1].Is("PROCEDURE") || t[1].Is("PROC"))) return new Statement(Procedure(t), used, "CREATE", names);
        return new Statement(Expression(t, 0, t.Count, Placeholder, rowCount), used, verb, names);
    }

    private static string Expression(List<Token> t, int from, int to, Func<string, string> placeholder, long rowCount)
    {
        var o = new List<string>();
        var limits = new Dictionary<int, string>();
        var casts = new Stack<bool>();
        var depth = 0;
        var ddl = from < to && (t[from].Is("CREATE") || t[from].Is("ALTER")) && from + 1 < to && t[from + 1].Is("TABLE");
        for (var i = from; i < to; i++)
        {
            var k = t[i];
            var previous = i > from ? t[i - 1] : null;
            var next = i + 1 < to ? t[i + 1] : null;
            var typePosition = (previous != null && previous.Is("AS") && casts.Count > 0 && casts.Peek())
                               || (ddl && previous != null && (previous.Kind == Kind.Bracket || (previous.Kind == Kind.Word && !previous.Is("TABLE") && !previous.Is("CONSTRAINT"))));
            if (k.IsName && typePosition && Types.TryGetValue(k.Text, out var type))
            {
                o.Add(type);
                if (next != null && next.IsPunct("("))
                {
                    i = t.FindIndex(i + 1, x => x.IsPunct(")"));
                }
                continue;
            }
            switch (k.Kind)
            {
                case Kind.Bracket:
                    o.Add(Quote(k.Text));
                    continue;
                case Kind.String:
                case Kind.Number:
                    o.Add(k.Text);
                    continue;
                case Kind.Hex:
                    o.Add("'\\x" + k.Text + "'::bytea");
                    continue;
                case Kind.Param:
                    o.Add(placeholder(k.Text));
                    continue;
                case Kind.SysVar:
                    // Only @@ROWCOUNT is replaced; every other @@ variable is passed on to
                    // PostgreSQL as written, which has no such variables.
                    o.Add(k.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase) ? rowCount.ToString() : k.Text);
                    continue;
                case Kind.Punct when k.Text == "(":
                    casts.Push(previous != null && previous.Is("CAST"));
                    depth++;
                    o.Add("(");
                    continue;
                case Kind.Punct when k.Text == ")":
                    if (limits.Remove(depth, out var limit)) o.Add("LIMIT " + limit);
                    if (casts.Count > 0) casts.Pop();
                    depth--;
                    o.Add(")");
                    continue;
                case Kind.Punct:
                    o.Add(k.Text);
                    continue;
            }

            var word = k.Text.ToUpperInvariant();
            switch (word)
            {
                case "TOP" when previous != null && (previous.Is("SELECT") || previous.Is("DISTINCT")):
                    if (next != null && next.IsPunct("("))
                    {
                        var close = t.FindIndex(i + 1, x => x.IsPunct(")"));
                        limits[depth] = Expression(t, i + 2, close, placeholder, rowCount);
                        i = close;
                    }
                    else
                    {
                        limits[depth] = Expression(t, i + 1, i + 2, placeholder, rowCount);
                        i++;
                    }
                    continue;
                case "LIKE":
                    o.Add("ILIKE");
                    continue;
                // lastval gives the last value drawn from any sequence in the session, including
                // by triggers, while SCOPE_IDENTITY only sees identity values of the current
                // scope.
                case "SCOPE_IDENTITY":
                    o.Add("lastval");
                    continue;
                // The seed and increment in IDENTITY(seed, increment) are dropped. BY DEFAULT also
                // lets an insert supply its own value, which SQL Server refuses unless
                // IDENTITY_INSERT is on.
                case "IDENTITY" when ddl:
                    o.Add("GENERATED BY DEFAULT AS IDENTITY");
                    if (next != null && next.IsPunct("(")) i = t.FindIndex(i + 1, x => x.IsPunct(")"));
                    continue;
                case "INDEX" when next != null && next.IsName && !next.Is("ON"):
                    // PostgreSQL keeps index names schema-wide, where SQL Server keeps them per table.
                    o.Add("INDEX");
                    i++;
                    continue;
                case "DELETE" when i == from && next != null && !next.Is("FROM"):
                    o.Add("DELETE FROM");
                    continue;
                case "INSERT" when i == from && next != null && !next.Is("INTO"):
                    o.Add("INSERT INTO");
                    continue;
            }
            o.Add(k.Text);
        }
        if (limits.Remove(depth, out var last)) o.Add("LIMIT " + last);
        // WITH (FORCE) closes other connections so the drop goes ahead, where SQL Server refuses
        // to drop a database that is in use.
        if (from + 1 < to && t[from].Is("DROP") && t[from + 1].Is("DATABASE")) o.Add("WITH (FORCE)");
        return string.Join(" ", o);
    }

    public static string Quote(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

    /// <summary>A name such as [dbo].[Name], from t[i] on; i is left after it.</summary>
    private static string QualifiedName(List<Token> t, ref int i)
    {
        var name = new StringBuilder();
        for (; i < t.Count && (t[i].IsName || t[i].IsPunct(".")) && !t[i].Is("AS"); i++)
        {
            name.Append(t[i].IsPunct(".") ? "." : Quote(t[i].Text));
        }
        return name.ToString();
    }

    /// <summary>EXECUTE name @a = value, ... becomes CALL name(a => value, ...).</summary>
    private static string Call(List<Token> t, Func<string, string> placeholder, long rowCount)
    {
        var i = 1;
        var name = QualifiedName(t, ref i);
        var arguments = new List<string>();
        while (i < t.Count)
        {
            var end = t.FindIndex(i, x => x.IsPunct(","));
            if (end < 0) end = t.Count;
            if (t[i].Kind == Kind.Param && i + 1 < end && t[i + 1].IsPunct("="))
            {
                arguments.Add(Quote(t[i].Text) + " => " + Expression(t, i + 2, end, placeholder, rowCount));
            }
            else
            {
                arguments.Add(Expression(t, i, end, placeholder, rowCount));
            }
            i = end + 1;
        }
        return "CALL " + name + "(" + string.Join(", ", arguments) + ")";
    }

    /// <summary>CREATE PROCEDURE name @a type, ... AS [BEGIN] body [END] becomes a LANGUAGE sql
    /// procedure whose body reads its parameters by position.</summary>
    private static string Procedure(List<Token> t)
    {
        var i = 2;
        var name = QualifiedName(t, ref i);
        var parameters = new List<string>();
        var declarations = new List<string>();
        var asIndex = t.FindIndex(i, x => x.Is("AS"));
        while (i < asIndex)
        {
            // Only each parameter's name and type are kept. A default value or OUTPUT marker after
            // the type is ignored, so a CALL must pass every argument, unlike SQL Server.
            if (t[i].Kind == Kind.Param)
            {
                var typeName = t[i + 1].Text;
                parameters.Add(t[i].Text);
                declarations.Add(Quote(t[i].Text) + " " + (Types.TryGetValue(typeName, out var mapped) ? mapped : typeName));
            }
            i++;
        }
        var from = asIndex + 1;
        var to = t.Count;
        if (from < to && t[from].Is("BEGIN") && t[to - 1].Is("END"))
        {
            from++;
            to--;
        }
        var body = Split(t.GetRange(from, to - from)).Select(s => Expression(s, 0, s.Count, p =>
        {
            var index = parameters.FindIndex(n => n.Equals(p, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? p : "$" + (index + 1);
        }, 0));
        // A PostgreSQL procedure returns no result sets, so SELECT results in the body reach no
        // caller, whereas a SQL Server procedure sends them to the client.
        return "CREATE OR REPLACE PROCEDURE " + name + "(" + string.Join(", ", declarations) + ") LANGUAGE sql AS $body$ "
               + string.Join("; ", body) + " $body$";
    }
}
