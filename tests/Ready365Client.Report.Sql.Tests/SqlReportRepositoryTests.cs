/*
 * Runs SqlReportRepository and BatchingSqlReportRepository against the TdsServer started by
 * StandInServer, then reads the tables back with plain SQL to check what the repositories wrote.
 * One StandInServer is shared by the class's tests through IClassFixture, so checks filter by the
 * report id each test inserts. Tests that need a fresh database start their own server. Handlers
 * on RowsInserted fill _events, which records the entity type and row count of every insert the
 * repository reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model;
using Xunit;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Tests
{
    public class SqlReportRepositoryTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer _server;
        /// <summary>
        /// xUnit builds a new class instance for each test, so this list starts empty in every test
        /// while the server and its rows persist.
        /// </summary>
        private readonly List<SqlInsertedRowsEventArgs> _events = new List<SqlInsertedRowsEventArgs>();

        public SqlReportRepositoryTests(StandInServer server)
        {
            _server = server;
        }

        [Fact]
        public void InitializeCreatesTheModelsTablesThroughBothMigrationsOnce()
        {
            using var server = new StandInServer();
            // The second Initialize runs on a database that is already created, and the history
            // below must still list each migration only once.
            new SqlReportRepository().Initialize(server.ConnectionString, "System.Data.SqlClient", null);
            new SqlReportRepository().Initialize(server.ConnectionString, "System.Data.SqlClient", null);

            var migrations = server.Query("SELECT [MigrationId] FROM [dbo].[__MigrationHistory] ORDER BY [MigrationId]").Rows.Cast<System.Data.DataRow>().Select(r => r[0]);
            Assert.Equal(new[] { "201901251617230_InitialCreate", "201903011512117_RemoveProposedCodeColumn" }, migrations);
            foreach (var (table, entity) in new[] { ("Reports", typeof(ReportDao)), ("Addins", typeof(AddinDao)), ("VbaDocuments", typeof(VbaDocumentDao)), ("VbaAnalysisResult", typeof(VbaAnalysisResultDao)), ("VbaAnalysisViolations", typeof(VbaAnalysisViolationDao)), ("VbaReferences", typeof(VbaReferenceDao)), ("VbaRemediations", typeof(VbaRemediationDao)) })
            {
                var columns = server.Query($"SELECT TOP (0) * FROM [Readiness].[{table}]").Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName);
                // Strings count as columns even though string is IEnumerable, while collection
                // properties such as AnalysisResults are left out because their rows live in child
                // tables.
                var properties = entity.GetProperties().Where(p => p.PropertyType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(p.PropertyType)).Select(p => p.Name);
                Assert.Equal(properties.OrderBy(n => n), columns.OrderBy(n => n));
            }
        }

        [Fact]
        public async Task InitializeTakesTheUserFromASqlCredential()
        {
            using var server = new StandInServer();
            var password = new SecureString();
            password.AppendChar('p');
            password.MakeReadOnly();
            var repository = new SqlReportRepository();

            // User ID and password are cut from the connection string, so the login can only
            // succeed through the SqlCredential, whose "u" and "p" match the values removed.
            repository.Initialize(server.ConnectionString.Replace("User ID=u;Password=p;", ""), "System.Data.SqlClient", new SqlCredential("u", password));
            var report = await repository.InsertReport(NewReport());

            Assert.Equal(1, server.Scalar($"SELECT COUNT(*) FROM [Readiness].[Reports] WHERE [Id] = {report.Id}"));
        }

        [Fact]
        public async Task InsertReportStoresTheReportAndLogsItsId()
        {
            using var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // The logging writes through Trace.WriteLine, so a listener on a StringWriter captures
            // the line that names the new report.
            Trace.Listeners.Add(listener);
            try
            {
                var report = await Repository().InsertReport(NewReport());

                Assert.Equal("machine", _server.Scalar($"SELECT [MachineName] FROM [Readiness].[Reports] WHERE [Id] = {report.Id}"));
                Assert.Equal((typeof(ReportDao), 1), (_events.Single().EntityType, _events.Single().InsertedRowsCount));
                Assert.Contains($"Report #{report.Id} has been created", log.ToString());
            }
            finally
            {
                // Trace.Listeners is process-wide, so the listener is removed even when an
                // assertion fails, keeping it out of later tests.
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public async Task UpdateReportSavesStatusAndCompletion()
        {
            var repository = Repository();
            var report = await repository.InsertReport(NewReport());

            // Only Id, Status and CompletedOn are set, and the query below reads back exactly
            // those two columns.
            await repository.UpdateReport(new ReportDao { Id = report.Id, Status = ReportStatusDao.Completed, CompletedOn = new DateTime(2026, 12, 10, 12, 30, 0) });

            var stored = _server.Query($"SELECT [Status], [CompletedOn] FROM [Readiness].[Reports] WHERE [Id] = {report.Id}").Rows[0];
            Assert.Equal((int)ReportStatusDao.Completed, stored[0]);
            Assert.Equal(new DateTime(2026, 12, 10, 12, 30, 0), stored[1]);
        }

        [Fact]
        public async Task InsertDocumentsStoresEachDocumentWithItsRows()
        {
            var repository = Repository();
            var report = await repository.InsertReport(NewReport());

            // Each document has one analysis result with two violations, one reference and one
            // remediation, so two documents give 4, 2 and 2 child rows. The event counts only the
            // two document rows.
            await repository.InsertDocuments(NewDocuments(report.Id, 2));

            Assert.Equal((typeof(VbaDocumentDao), 2), (_events.Last().EntityType, _events.Last().InsertedRowsCount));
            // Child rows are joined back to documents of this report because the shared server
            // holds rows from other tests.
            var fromReport = $"JOIN [Readiness].[VbaDocuments] AS d ON d.[Id] = x.[DocumentId] WHERE d.[ReportId] = {report.Id}";
            Assert.Equal(4, _server.Scalar($"SELECT COUNT(*) FROM [Readiness].[VbaAnalysisViolations] AS v JOIN [Readiness].[VbaAnalysisResult] AS x ON x.[Id] = v.[AnalysisResultId] {fromReport}"));
            Assert.Equal(2, _server.Scalar($"SELECT COUNT(*) FROM [Readiness].[VbaReferences] AS x {fromReport}"));
            Assert.Equal(2, _server.Scalar($"SELECT COUNT(*) FROM [Readiness].[VbaRemediations] AS x {fromReport}"));
        }

        [Fact]
        public async Task InsertAddinsStoresEachAddin()
        {
            var repository = Repository();
            var report = await repository.InsertReport(NewReport());

            await repository.InsertAddins(NewAddins(report.Id, 3));

            Assert.Equal((typeof(AddinDao), 3), (_events.Last().EntityType, _events.Last().InsertedRowsCount));
            // IsUsed is set when i is even, so i = 0 and 2 of the three addins count, giving 2.
            Assert.Equal(2, _server.Scalar($"SELECT COUNT(*) FROM [Readiness].[Addins] WHERE [ReportId] = {report.Id} AND [IsUsed] = 1"));
        }

        [Fact]
        public async Task BatchingRepositoryInsertsInBatchesThroughTheUnderlyingRepository()
        {
            var repository = new BatchingSqlReportRepository(new SqlReportRepository());
            // The handler locks the list, and the counts below are sorted, so the assertions hold
            // whatever thread or order the batches are reported from.
            repository.RowsInserted += (sender, e) => { lock (_events) { _events.Add(e); } };
            repository.Initialize(_server.ConnectionString, "System.Data.SqlClient", null);
            var report = await repository.InsertReport(NewReport());

            await repository.InsertDocuments(NewDocuments(report.Id, 150));
            await repository.InsertAddins(NewAddins(report.Id, 250));

            // 150 documents arrive as one event of 100 rows and one of 50, and 250 addins as 100,
            // 100 and 50.
            Assert.Equal(new[] { 50, 100 }, _events.Where(e => e.EntityType == typeof(VbaDocumentDao)).Select(e => e.InsertedRowsCount).OrderBy(n => n));
            Assert.Equal(new[] { 50, 100, 100 }, _events.Where(e => e.EntityType == typeof(AddinDao)).Select(e => e.InsertedRowsCount).OrderBy(n => n));
            Assert.Equal(250, _server.Scalar($"SELECT COUNT(*) FROM [Readiness].[Addins] WHERE [ReportId] = {report.Id}"));
            Assert.Equal(150, _server.Scalar($"SELECT COUNT(*) FROM [Readiness].[VbaDocuments] WHERE [ReportId] = {report.Id}"));
        }

        [Fact]
        public async Task RowsOfAReportThatIsNotStoredAreRefused()
        {
            var repository = Repository();

            // 999999 is taken as an id no report has. The update fails in the repository, while
            // the addin insert reaches the database and fails on the foreign key to Reports.
            await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpdateReport(new ReportDao { Id = 999999, Status = ReportStatusDao.Completed }));
            var error = await Assert.ThrowsAsync<DbUpdateException>(() => repository.InsertAddins(NewAddins(999999, 1)));
            Assert.Contains("FOREIGN KEY", error.GetBaseException().Message);
            // Neither failed call raises RowsInserted.
            Assert.Empty(_events);
        }

        /// <summary>
        /// Builds a repository on the shared server whose inserts are recorded in _events.
        /// </summary>
        private SqlReportRepository Repository()
        {
            var repository = new SqlReportRepository();
            repository.RowsInserted += (sender, e) => _events.Add(e);
            repository.Initialize(_server.ConnectionString, "System.Data.SqlClient", null);
            return repository;
        }

        /// <summary>
        /// Id is left unset; tests read it from the ReportDao that InsertReport returns.
        /// </summary>
        private static ReportDao NewReport() =>
            new ReportDao { Status = ReportStatusDao.Started, StartedOn = DateTime.UtcNow, MachineName = "machine", UserName = "user", RTVersion = "1.0" };

        private static VbaDocumentDao[] NewDocuments(long reportId, int count) => Enumerable.Range(0, count).Select(i => new VbaDocumentDao
        {
            ReportId = reportId,
            FilePath = $@"C:\Documents\Book{i}.xlsm",
            AnalysisResults = new[] { new VbaAnalysisResultDao { Guideline = "Declare", Violations = new[] { new VbaAnalysisViolationDao { Line = "1" }, new VbaAnalysisViolationDao { Line = "2" } } } },
            References = new[] { new VbaReferenceDao { Module = "Module1", Statement = "Declare Function" } },
            Remediations = new[] { new VbaRemediationDao { ModuleName = "Module1", Line = 1, OriginalCode = "Declare Function" } },
        }).ToArray();

        /// <summary>
        /// Addins alternate IsUsed, starting with true at i = 0.
        /// </summary>
        private static AddinDao[] NewAddins(long reportId, int count) =>
            Enumerable.Range(0, count).Select(i => new AddinDao { ReportId = reportId, FriendlyName = $"Addin {i}", IsUsed = i % 2 == 0 }).ToArray();
    }
}
