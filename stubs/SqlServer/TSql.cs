// Stands in for SQL Server so that the Readiness report library can run here: splits T-SQL text into tokens
// and statements, and rewrites the T-SQL that Entity Framework sends into SQLite's dialect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    internal enum TokenKind
    {
        Word,
        Name,
        String,
        Number,
        Binary,
        Variable,
        Symbol,
    }

    /// <summary>
    /// One T-SQL token; Text holds a name without its brackets and a string without its quotes
    /// </summary>
    internal readonly record struct Token(TokenKind Kind, string Text)
    {
        public bool Is(string word) => (Kind == TokenKind.Word || Kind == TokenKind.Symbol) && Text.Equals(word, StringComparison.OrdinalIgnoreCase);

        public override string ToString() => Kind switch
        {
            TokenKind.Name => "\"" + Text.Replace("\"", "\"\"") + "\"",
            TokenKind.String => "'" + Text.Replace("'", "''") + "'",
            TokenKind.Binary => "X'" + Text + "'",
            _ => Text,
        };
    }

    internal static class TSql
    {
        public static readonly HashSet<string> StatementKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "DECLARE", "IF", "EXEC", "EXECUTE",
        };

        private static readonly HashSet<string> TypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bigint", "int", "bit", "datetime", "nvarchar", "varbinary",
        };

        public static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                var start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '[' || c == '"')
                {
                    tokens.Add(new Token(TokenKind.Name, Quoted(sql, ref i, c == '[' ? ']' : '"')));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
                {
                    i += c == '\'' ? 0 : 1;
                    tokens.Add(new Token(TokenKind.String, Quoted(sql, ref i, '\'')));
                }
                else if (c == '0' && (At(sql, i + 1) == 'x' || At(sql, i + 1) == 'X'))
                {
                    for (i += 2; i < sql.Length && Uri.IsHexDigit(sql[i]); i++)
                    {
                    }

                    tokens.Add(new Token(TokenKind.Binary, sql.Substring(start + 2, i - start - 2)));
                }
                else if (char.IsDigit(c))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.'))
                    {
                        i++;
                    }

                    tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '@')
                {
                    for (i++; i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@'); i++)
                    {
                    }

                    tokens.Add(new Token(c == '@' ? TokenKind.Variable : TokenKind.Word, sql.Substring(start, i - start)));
                }
                else
                {
                    var pair = sql.Substring(i, Math.Min(2, sql.Length - i));
                    var length = pair == "<=" || pair == ">=" || pair == "<>" || pair == "!=" ? 2 : 1;
                    tokens.Add(new Token(TokenKind.Symbol, sql.Substring(i, length)));
                    i += length;
                }
            }

            return tokens;
        }

        /// <summary>
        /// Splits a batch into statements: at semicolons, and where a statement keyword starts a new one
        /// </summary>
        public static List<List<Token>> Split(List<Token> tokens)
        {
            var statements = new List<List<Token>>();
            var current = new List<Token>();
            var head = "";
            var depth = 0;
            var ifBodyPending = false;
            foreach (var token in tokens)
            {
                if (depth == 0 && token.Is(";"))
                {
                    Flush();
                    continue;
                }

                if (depth == 0 && current.Count > 0 && token.Kind == TokenKind.Word && StatementKeywords.Contains(token.Text) && StartsStatement(current, head, token))
                {
                    if (ifBodyPending)
                    {
                        ifBodyPending = false;
                    }
                    else
                    {
                        Flush();
                    }

                    head = token.Text.ToUpperInvariant();
                }

                if (current.Count == 0)
                {
                    head = token.Text.ToUpperInvariant();
                    ifBodyPending = head == "IF";
                }

                depth += token.Is("(") ? 1 : token.Is(")") ? -1 : 0;
                current.Add(token);
            }

            Flush();
            return statements;

            void Flush()
            {
                if (current.Count > 0)
                {
                    statements.Add(current);
                }

                current = new List<Token>();
                ifBodyPending = false;
            }
        }

        private static bool StartsStatement(List<Token> current, string head, Token keyword)
        {
            var previous = current[^1];
            if (keyword.Is("SELECT"))
            {
                return !(previous.Is("UNION") || previous.Is("ELSE") || previous.Is("ALL") || previous.Is("EXCEPT") || previous.Is("INTERSECT")
                    || (head == "INSERT" && !current.Any(t => t.Is("VALUES"))));
            }

            return !previous.Is("ELSE") && !((keyword.Is("DELETE") || keyword.Is("UPDATE")) && previous.Is("ON")) && !(head == "ALTER" && keyword.Is("DROP"));
        }

        /// <summary>
        /// Rewrites T-SQL forms into SQLite's: schema-qualified names into one name, type names, INSERT without INTO,
        /// TOP (n) into LIMIT n, and the catalog functions into queries of the stand-in's own catalog
        /// </summary>
        public static List<Token> ToSqlite(List<Token> tokens, ICollection<string> schemas, long rowCount)
        {
            var merged = new List<Token>();
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if ((token.Kind == TokenKind.Name || token.Kind == TokenKind.Word) && schemas.Contains(token.Text)
                    && i + 2 < tokens.Count && tokens[i + 1].Is(".") && (tokens[i + 2].Kind == TokenKind.Name || tokens[i + 2].Kind == TokenKind.Word))
                {
                    merged.Add(new Token(TokenKind.Name, token.Text + "." + tokens[i + 2].Text));
                    i += 2;
                }
                else if (token.Kind == TokenKind.Name && TypeNames.Contains(token.Text))
                {
                    merged.Add(new Token(TokenKind.Word, token.Text));
                }
                else if (token.Is("(") && i + 2 < tokens.Count && tokens[i + 1].Is("max") && tokens[i + 2].Is(")"))
                {
                    // (max) is dropped and other lengths pass through unchanged; SQLite does not
                    // enforce a declared length, so text longer than nvarchar(n) is stored, where
                    // SQL Server fails the statement with a truncation error.
                    i += 2;
                }
                else if (token.Kind == TokenKind.Variable && token.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
                {
                    merged.Add(new Token(TokenKind.Number, rowCount.ToString()));
                }
                else
                {
                    merged.Add(token.Is("scope_identity") ? new Token(TokenKind.Word, "last_insert_rowid") : token);
                    if (token.Is("INSERT") && i + 1 < tokens.Count && !tokens[i + 1].Is("INTO"))
                    {
                        merged.Add(new Token(TokenKind.Word, "INTO"));
                    }
                }
            }

            return CatalogFunctions(TopToLimit(merged));
        }

        /// <summary>
        /// Moves each SELECT's TOP (n) to a LIMIT n at the end of that SELECT
        /// </summary>
        private static List<Token> TopToLimit(List<Token> tokens)
        {
            var result = new List<Token>();
            var limits = new Stack<(int Depth, Token Count)>();
            var depth = 0;
            for (var i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Is(")"))
                {
                    CloseLimits();
                    depth--;
                }

                depth += tokens[i].Is("(") ? 1 : 0;
                result.Add(tokens[i]);
                if (tokens[i].Is("SELECT") && i + 2 < tokens.Count && tokens[i + 1].Is("TOP"))
                {
                    var parenthesized = tokens[i + 2].Is("(");
                    limits.Push((depth, tokens[i + (parenthesized ? 3 : 2)]));
                    i += parenthesized ? 4 : 2;
                }
            }

            CloseLimits();
            return result;

            void CloseLimits()
            {
                while (limits.Count > 0 && limits.Peek().Depth == depth)
                {
                    result.Add(new Token(TokenKind.Word, "LIMIT"));
                    result.Add(limits.Pop().Count);
                }
            }
        }

        /// <summary>
        /// schema_id, db_id, object_id and col_name read the stand-in's catalog: sys.schemas, sys.databases and SQLite's own tables
        /// </summary>
        private static List<Token> CatalogFunctions(List<Token> tokens)
        {
            for (var i = 0; i + 2 < tokens.Count; i++)
            {
                if (!tokens[i + 1].Is("("))
                {
                    continue;
                }

                string replacement = null;
                var end = CloseOf(tokens, i + 1);
                var arguments = string.Join(" ", tokens.Skip(i + 2).Take(end - i - 2));
                if (tokens[i].Is("schema_id"))
                {
                    // sys counts as a schema for name merging but has no row in sys.schemas, so
                    // schema_id('sys') gives null here, unlike SQL Server.
                    replacement = $"(SELECT rowid FROM \"sys.schemas\" WHERE name = {arguments})";
                }
                else if (tokens[i].Is("db_id"))
                {
                    replacement = $"(SELECT database_id FROM \"sys.databases\" WHERE name = {arguments})";
                }
                else if (tokens[i].Is("object_id"))
                {
                    // Only tables are found, and only by the stored schema.table name, compared
                    // without regard to case; SQL Server's OBJECT_ID also finds views, procedures
                    // and constraints and accepts bracketed or unqualified names.
                    replacement = $"(SELECT rowid FROM main.sqlite_master WHERE type = 'table' AND name = {arguments} COLLATE NOCASE)";
                }
                else if (tokens[i].Is("col_name"))
                {
                    var comma = arguments.IndexOf(',');
                    replacement = $"(SELECT name FROM pragma_table_info((SELECT name FROM main.sqlite_master WHERE rowid = {arguments[..comma]})) WHERE cid = {arguments[(comma + 1)..]} - 1)";
                }

                if (replacement != null)
                {
                    tokens.RemoveRange(i, end - i + 1);
                    tokens.Insert(i, new Token(TokenKind.Word, replacement));
                }
            }

            return tokens;
        }

        /// <summary>
        /// Renders a statement as SQLite text; the definitions that SQLite lacks become its own: an IDENTITY column is
        /// numbered by a trigger, an index name is prefixed by its table (SQL Server scopes index names to a table),
        /// and a FOREIGN KEY constraint is a trigger that refuses a row whose parent row does not exist
        /// </summary>
        public static string RenderSqlite(List<Token> tokens)
        {
            if (tokens[0].Is("CREATE") && tokens[1].Is("TABLE") && tokens.FindIndex(t => t.Is("IDENTITY")) is var identity && identity > 0)
            {
                var start = tokens.FindLastIndex(identity, t => t.Is(",") || t.Is("("));
                var notNull = tokens.FindIndex(start, identity - start, t => t.Is("NOT"));
                var (table, column) = (tokens[2].Text, tokens[start + 1].Text);
                tokens.RemoveAt(identity);
                tokens.RemoveRange(notNull < 0 ? 0 : notNull, notNull < 0 ? 0 : 2);
                // An IDENTITY value is the row's rowid, so deleting the highest row lets its
                // number be used again, where SQL Server keeps counting and leaves a gap.
                return Render(tokens) + $"; CREATE TRIGGER \"{table}.{column}.identity\" AFTER INSERT ON \"{table}\" FOR EACH ROW WHEN NEW.\"{column}\" IS NULL"
                    + $" BEGIN UPDATE \"{table}\" SET \"{column}\" = NEW.rowid WHERE rowid = NEW.rowid; END";
            }

            if (tokens[0].Is("CREATE") && tokens.FindIndex(t => t.Is("INDEX")) is var index && index > 0)
            {
                tokens[index + 1] = new Token(TokenKind.Name, tokens[tokens.FindIndex(t => t.Is("ON")) + 1].Text + "." + tokens[index + 1].Text);
            }

            // The trigger checks only inserts into the child table; updates of the child, and
            // deletes or key changes in the parent, pass unchecked, where SQL Server refuses them
            // too, and a refusal reaches the client as error 50000 rather than 547.
            if (tokens[0].Is("ALTER") && tokens.FindIndex(t => t.Is("FOREIGN")) is var foreignKey && foreignKey > 0)
            {
                var references = tokens.FindIndex(t => t.Is("REFERENCES"));
                var (table, name, parent) = (tokens[2].Text, tokens[tokens.FindIndex(t => t.Is("CONSTRAINT")) + 1].Text, tokens[references + 1].Text);
                var columns = Names(tokens, foreignKey + 2);
                var parentColumns = Names(tokens, references + 2);
                return $"CREATE TRIGGER \"{table}.{name}\" BEFORE INSERT ON \"{table}\" FOR EACH ROW"
                    + $" WHEN {string.Join(" AND ", columns.Select(c => $"NEW.\"{c}\" IS NOT NULL"))}"
                    + $" AND NOT EXISTS (SELECT 1 FROM \"{parent}\" WHERE {string.Join(" AND ", columns.Select((c, i) => $"\"{parentColumns[i]}\" = NEW.\"{c}\""))})"
                    + $" BEGIN SELECT RAISE(ABORT, 'The INSERT statement conflicted with the FOREIGN KEY constraint \"{name}\".'); END";
            }

            return Render(tokens);
        }

        private static List<string> Names(List<Token> tokens, int open) =>
            tokens.Skip(open).Take(CloseOf(tokens, open) - open).Where(t => t.Kind == TokenKind.Name).Select(t => t.Text).ToList();

        /// <summary>
        /// Index of the parenthesis that closes the one at the given index
        /// </summary>
        private static int CloseOf(List<Token> tokens, int open)
        {
            var depth = 0;
            for (var i = open; i < tokens.Count; i++)
            {
                depth += tokens[i].Is("(") ? 1 : tokens[i].Is(")") ? -1 : 0;
                if (depth == 0)
                {
                    return i;
                }
            }

            return tokens.Count - 1;
        }

        private static string Render(IEnumerable<Token> tokens) => string.Join(" ", tokens);

        private static char At(string text, int index) => index < text.Length ? text[index] : '\0';

        private static string Quoted(string sql, ref int i, char close)
        {
            var text = new StringBuilder();
            for (i++; i < sql.Length; i++)
            {
                if (sql[i] == close)
                {
                    if (At(sql, i + 1) != close)
                    {
                        break;
                    }

                    i++;
                }

                text.Append(sql[i]);
            }

            i++;
            return text.ToString();
        }
    }
}
