using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using SqlServerStandIn;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started in-process on a temporary folder
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// A unique temporary folder keeps parallel servers from sharing database files. Dispose
        /// deletes it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "report-sql-" + Guid.NewGuid().ToString("N"));
        private readonly TdsServer _server;

        public StandInServer()
        {
            // Port 0 is passed here, and ConnectionString reads the real port back from the server
            // after Start.
            _server = new TdsServer(_folder, 0);
            _server.Start();
        }

        /// <summary>
        /// EF opens the database once before creating it; ConnectRetryCount=0 spares the 10 s SqlClient waits to retry that login
        /// </summary>
        public string ConnectionString => $"Data Source=127.0.0.1,{_server.Port};Initial Catalog=Readiness;User ID=u;Password=p;Encrypt=False;ConnectRetryCount=0";

        /// <summary>
        /// Reads what a query returns through a plain SqlConnection
        /// </summary>
        public DataTable Query(string sql)
        {
            using var connection = new SqlConnection(ConnectionString);
            connection.Open();
            var table = new DataTable();
            // Load reads the whole result. Scalar then throws when the query returns no rows.
            table.Load(new SqlCommand(sql, connection).ExecuteReader());
            return table;
        }

        public object Scalar(string sql) => Query(sql).Rows[0][0];

        public void Dispose()
        {
            // Pooled connections outlive each Query. They are cleared before the server stops and
            // its folder is deleted.
            SqlConnection.ClearAllPools();
            _server.Dispose();
            Directory.Delete(_folder, recursive: true);
        }
    }
}
