/*
 * Writes one Readiness report through the repository in the order the calls need. It initializes
 * the repository with the connection string and provider name, then inserts the report to get its
 * Id. It then inserts documents and add-ins that carry that Id as ReportId, and updates the same
 * report object to completed. Trace output and each RowsInserted event are printed to the console.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.AppCompat.Ready365Client.Report.Sql;
using Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model;

namespace ReportExample
{
    /// <summary>
    /// Stores one Readiness report the way a caller does: dotnet run --project examples/ReportExample -- "connection string"
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // With no argument or more than one, it prints usage and returns before any database
            // is touched; the exit code is still 0 because Main returns a plain Task.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ReportExample <connection string>");
                return;
            }

            // Sends anything written through System.Diagnostics.Trace in this process to the
            // console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            var repository = new BatchingSqlReportRepository(new SqlReportRepository());
            repository.RowsInserted += (sender, e) => Console.WriteLine($"RowsInserted: {e.InsertedRowsCount} {e.EntityType.Name}");
            repository.Initialize(args[0], "System.Data.SqlClient", null);

            // The report goes in first because every document and add-in below takes report.Id,
            // read from the object InsertReport returns, as its ReportId.
            var report = await repository.InsertReport(new ReportDao { Status = ReportStatusDao.Started, StartedOn = DateTime.UtcNow, MachineName = Environment.MachineName, UserName = Environment.UserName, RTVersion = "1.0" });
            Console.WriteLine($"Report Id: {report.Id}");

            // Enumerable.Range(1, 3) gives Book1 to Book3; each document nests one analysis result
            // with one violation, one reference and one remediation.
            await repository.InsertDocuments(Enumerable.Range(1, 3).Select(i => new VbaDocumentDao
            {
                ReportId = report.Id,
                FilePath = $@"C:\Documents\Book{i}.xlsm",
                FileStatus = "NeedsInvestigation",
                AnalysisResults = new[] { new VbaAnalysisResultDao { Guideline = "Declare statement", Severity = 2, Violations = new[] { new VbaAnalysisViolationDao { Module = "Module1", Line = "12", Statement = "Declare Function GetTickCount Lib \"kernel32\" () As Long" } } } },
                References = new[] { new VbaReferenceDao { Module = "Module1", LineNumber = "12", Guideline = "Declare statement", Statement = "Declare Function GetTickCount" } },
                Remediations = new[] { new VbaRemediationDao { ModuleName = "Module1", Line = 12, OriginalCode = "Declare Function", ChangeInfo = "Declare PtrSafe Function" } },
            }).ToArray());
            await repository.InsertAddins(new[]
            {
                new AddinDao { ReportId = report.Id, FriendlyName = "Analysis ToolPak", Bitness = "x64", IsUsed = true, IsBuiltIn = true },
                new AddinDao { ReportId = report.Id, FriendlyName = "Contoso Add-in", Bitness = "x86", ReadinessStatus_X64 = "Unknown" },
            });

            // The object returned by InsertReport is changed and passed back, so UpdateReport
            // receives the Id assigned at insert.
            report.Status = ReportStatusDao.Completed;
            report.CompletedOn = DateTime.UtcNow;
            await repository.UpdateReport(report);
        }
    }
}
