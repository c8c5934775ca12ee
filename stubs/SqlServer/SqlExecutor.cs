// Stands in for SQL Server so that the Readiness report library can run here: runs the statements of one
// connection against its database's SQLite file. The catalog that SQL Server keeps (sys.databases, sys.schemas,
// sys.default_constraints) comes from the stand-in's own state: the files in its folder and the tables in each file;
// the stand-in keeps no default constraints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal enum SqlType
    {
        Int,
        BigInt,
        Bit,
        DateTime,
        NVarChar,
        VarBinary,
    }

    internal sealed record Column(string Name, SqlType Type);

    /// <summary>
    /// What one statement returned: its rows, if it is a query, and its row count
    /// </summary>
    internal sealed record StatementResult(Column[] Columns, List<object[]> Rows, ushort Command, long RowCount);

    /// <summary>
    /// A failure that SQL Server reports with its own error number
    /// </summary>
    public sealed class SqlStandInException : Exception
    {
        public SqlStandInException(int number, string message)
            : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    internal sealed class SqlExecutor : IDisposable
    {
        private const string CatalogScript = @"
CREATE TEMP TABLE ""sys.databases"" (name nvarchar, database_id int);
CREATE TEMP TABLE ""sys.default_constraints"" (name nvarchar, object_id int, parent_object_id int, parent_column_id int);";

        private readonly string _folder;
        private readonly SqliteConnection _connection;
        private long _rowCount;

        public SqlExecutor(string folder, string database)
        {
            _folder = folder;
            _connection = new SqliteConnection($"Data Source={FilePath(folder, database)};Mode=ReadWrite;Pooling=False");
            _connection.Open();
            // Only EngineEdition gives a value here; any other property name gives null, whereas
            // SQL Server's SERVERPROPERTY answers many properties.
            _connection.CreateFunction("serverproperty", (string property) => property.Equals("EngineEdition", StringComparison.OrdinalIgnoreCase) ? 3 : (object)null);
            Run(CatalogScript);
        }

        public static bool DatabaseExists(string folder, string database) => File.Exists(FilePath(folder, database));

        /// <summary>
        /// Creates the SQLite file of a database, with its schema catalog holding dbo
        /// </summary>
        public static void CreateDatabaseFile(string folder, string database)
        {
            using var connection = new SqliteConnection($"Data Source={FilePath(folder, database)};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS \"sys.schemas\" (name nvarchar PRIMARY KEY COLLATE NOCASE); INSERT OR IGNORE INTO \"sys.schemas\" VALUES ('dbo');";
            command.ExecuteNonQuery();
        }

        public void BeginTransaction() => Run("BEGIN IMMEDIATE");

        public void EndTransaction(bool commit)
        {
            if (!_connection.Handle.IsInvalid && SQLitePCL.raw.sqlite3_get_autocommit(_connection.Handle) == 0)
            {
                Run(commit ? "COMMIT" : "ROLLBACK");
            }
        }

        public void Dispose() => _connection.Dispose();

        /// <summary>
        /// Runs a batch; variables holds the RPC's parameters and the batch's declared variables
        /// </summary>
        public IEnumerable<StatementResult> Execute(string sql, Dictionary<string, object> variables)
        {
            foreach (var statement in TSql.Split(TSql.Tokenize(sql)))
            {
                foreach (var result in ExecuteStatement(statement, variables))
                {
                    yield return result;
                }
            }
        }

        private IEnumerable<StatementResult> ExecuteStatement(List<Token> tokens, Dictionary<string, object> variables)
        {
            var first = tokens[0].Text.ToUpperInvariant();
            var second = tokens.Count > 1 ? tokens[1].Text.ToUpperInvariant() : "";
            if (first == "DECLARE")
            {
                variables[tokens[1].Text] = null;
            }
            else if (first == "IF")
            {
                // The body taken here is a single statement; BEGIN ... END blocks, which SQL
                // Server accepts after IF, are not recognized.
                var body = tokens.FindIndex(2, t => t.Kind == TokenKind.Word && TSql.StatementKeywords.Contains(t.Text));
                var otherwise = tokens.FindIndex(body, t => t.Is("ELSE"));
                var condition = new List<Token> { new Token(TokenKind.Word, "SELECT CASE WHEN") };
                condition.AddRange(tokens.GetRange(1, body - 1));
                condition.Add(new Token(TokenKind.Word, "THEN 1 ELSE 0 END"));
                var branch = Convert.ToInt64(Query(condition, variables).Rows[0][0]) == 1
                    ? tokens.GetRange(body, (otherwise < 0 ? tokens.Count : otherwise) - body)
                    : otherwise < 0 ? new List<Token>() : tokens.GetRange(otherwise + 1, tokens.Count - otherwise - 1);
                foreach (var result in branch.Count == 0 ? Enumerable.Empty<StatementResult>() : ExecuteStatement(branch, variables))
                {
                    yield return result;
                }
            }
            else if (first == "EXEC" || first == "EXECUTE")
            {
                // Only literals and string variables are joined; EXEC of a stored procedure name,
                // which SQL Server runs, becomes an empty batch here.
                var text = string.Concat(tokens.Skip(1).Select(t => t.Kind == TokenKind.String ? t.Text : t.Kind == TokenKind.Variable ? variables[t.Text] as string : ""));
                foreach (var result in Execute(text, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)))
                {
                    yield return result;
                }
            }
            else if (first == "CREATE" && second == "DATABASE")
            {
                if (DatabaseExists(_folder, tokens[2].Text))
                {
                    throw new SqlStandInException(1801, $"Database '{tokens[2].Text}' already exists. Choose a different database name.");
                }

                CreateDatabaseFile(_folder, tokens[2].Text);
                yield return new StatementResult(null, null, 0, 0);
            }
            else if (first == "CREATE" && second == "SCHEMA")
            {
                // Only the name is recorded; a schema that already exists fails on the primary key
                // as error 50000, not with SQL Server's own error number.
                Run("INSERT INTO \"sys.schemas\" (name) VALUES (@name)", ("@name", tokens[2].Text));
                yield return new StatementResult(null, null, 0, 0);
            }
            else if (first == "ALTER" && second == "DATABASE")
            {
                // Database options such as read_committed_snapshot mean nothing to one SQLite file
                yield return new StatementResult(null, null, 0, 0);
            }
            else if (first == "SELECT" && tokens[1].Kind == TokenKind.Variable && tokens[2].Is("="))
            {
                var assigned = tokens.ToList();
                assigned.RemoveRange(1, 2);
                var rows = Query(assigned, variables).Rows;
                variables[tokens[1].Text] = rows.Count == 0 ? variables[tokens[1].Text] : rows[^1][0];
            }
            else
            {
                yield return Query(tokens, variables);
            }
        }

        /// <summary>
        /// Runs one statement through SQLite, in SQLite's dialect, and reads what it returns
        /// </summary>
        private StatementResult Query(List<Token> tokens, Dictionary<string, object> variables)
        {
            var schemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "sys" };
            using (var reader = Command("SELECT name FROM \"sys.schemas\"").ExecuteReader())
            {
                while (reader.Read())
                {
                    schemas.Add(reader.GetString(0));
                }
            }

            var sqlite = TSql.ToSqlite(tokens, schemas, _rowCount);
            var text = TSql.RenderSqlite(sqlite);
            if (text.Contains("\"sys.databases\"", StringComparison.OrdinalIgnoreCase))
            {
                Run("DELETE FROM temp.\"sys.databases\"");
                var files = Directory.GetFiles(_folder, "*.db").Select(Path.GetFileNameWithoutExtension).Order().ToList();
                // Database ids are positions in the sorted file names, starting at 1, so master is
                // not always id 1 as it is in SQL Server.
                files.ForEach(name => Run("INSERT INTO temp.\"sys.databases\" VALUES (@name, @id)", ("@name", name), ("@id", files.IndexOf(name) + 1)));
            }

            var command = Command(text);
            foreach (var name in sqlite.Where(t => t.Kind == TokenKind.Variable).Select(t => t.Text).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!variables.TryGetValue(name, out var value))
                {
                    throw new SqlStandInException(137, $"Must declare the scalar variable \"{name}\".");
                }

                command.Parameters.AddWithValue(name, value switch
                {
                    null => DBNull.Value,
                    DateTime time => time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    bool flag => flag ? 1 : 0,
                    _ => value,
                });
            }

            var commandCode = tokens[0].Text.ToUpperInvariant() switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
            try
            {
                using var reader = command.ExecuteReader();
                if (reader.FieldCount == 0)
                {
                    _rowCount = Math.Max(reader.RecordsAffected, 0);
                    return new StatementResult(null, null, (ushort)commandCode, _rowCount);
                }

                var rows = new List<object[]>();
                string[] declaredTypes = null;
                while (reader.Read())
                {
                    declaredTypes ??= Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                    rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
                }

                declaredTypes ??= Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                var columns = Enumerable.Range(0, reader.FieldCount).Select(i => new Column(reader.GetName(i), TypeOf(declaredTypes[i], rows, i))).ToArray();
                foreach (var row in rows)
                {
                    for (var i = 0; i < row.Length; i++)
                    {
                        row[i] = columns[i].Type == SqlType.DateTime && row[i] is string time ? DateTime.Parse(time, CultureInfo.InvariantCulture) : row[i];
                    }
                }

                _rowCount = rows.Count;
                return new StatementResult(columns, rows, (ushort)commandCode, rows.Count);
            }
            catch (SqliteException error)
            {
                // Every SQLite failure, such as a primary key conflict, reaches the client as
                // error 50000 with SQLite's message, where SQL Server gives its own numbers, such
                // as 2627.
                throw new SqlStandInException(50000, error.Message);
            }
        }

        /// <summary>
        /// The SQL Server type of a result column, from the type its table declares or else from its values
        /// </summary>
        private static SqlType TypeOf(string declared, List<object[]> rows, int column)
        {
            return declared.ToLowerInvariant() switch
            {
                "bigint" => SqlType.BigInt,
                "int" => SqlType.Int,
                "bit" => SqlType.Bit,
                "datetime" => SqlType.DateTime,
                "varbinary" or "blob" => SqlType.VarBinary,
                "integer" => rows.Any(r => r[column] is long value && (value > int.MaxValue || value < int.MinValue)) ? SqlType.BigInt : SqlType.Int,
                _ => SqlType.NVarChar,
            };
        }

        private static string FilePath(string folder, string database) => Path.Combine(folder, database + ".db");

        private SqliteCommand Command(string sql)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }

        private void Run(string sql, params (string Name, object Value)[] parameters)
        {
            using var command = Command(sql);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }

            try
            {
                command.ExecuteNonQuery();
            }
            catch (SqliteException error)
            {
                throw new SqlStandInException(50000, error.Message);
            }
        }
    }
}
