/*
 * Wraps another ISqlReportRepository so that document and addin inserts are split by the Batch
 * helper into several calls on it, run up to BatchDegreeOfParallelism at a time, while the other
 * members pass straight through. The wrapped repository therefore gets concurrent calls;
 * SqlReportRepository opens its own connection and context for each call.
 */
using Microsoft.Internal.Diagnostics;
using Microsoft.Office.AppCompat.ReadyEngine.Helpers;
using Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model;
using Microsoft.Office.Web.OfficeMarketplace.Shared.Validation;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql
{
    /// <summary>
    /// Report repository with batch inserts support
    /// </summary>
    public class BatchingSqlReportRepository : ISqlReportRepository
    {
        public static int BatchSize => 100;

        public static int BatchDegreeOfParallelism => 10;

        private readonly ISqlReportRepository _underlyingRepository;

        public BatchingSqlReportRepository(ISqlReportRepository underlyingRepository)
        {
            Code.ExpectsArgument(underlyingRepository, nameof(underlyingRepository), TaggingUtilities.ReserveTag(0x2384C612));

            _underlyingRepository = underlyingRepository;
        }

        public void Initialize(string connectionString, string providerInvariantName, SqlCredential sqlCredential)
        {
            _underlyingRepository.Initialize(connectionString, providerInvariantName, sqlCredential);
        }

        public async Task<ReportDao> InsertReport(ReportDao report)
        {
            return await _underlyingRepository.InsertReport(report);
        }

        public async Task UpdateReport(ReportDao report)
        {
            await _underlyingRepository.UpdateReport(report);
        }

        public async Task InsertDocuments(VbaDocumentDao[] reportDocuments)
        {
            // Each group is copied into its own array before the insert; if Batch yields groups of
            // at most BatchSize items, 250 documents become calls of 100, 100 and 50 rows.
            var batches = reportDocuments.Batch(BatchSize);

            // Parallel.ForEach blocks its thread, so it runs inside a started task that the caller
            // awaits; a failing batch surfaces as an AggregateException that faults that task, and
            // batches already saved stay saved.
            await Task.Factory.StartNew(() =>
            {
                Parallel.ForEach(
                    batches,
                    new ParallelOptions { MaxDegreeOfParallelism = BatchDegreeOfParallelism },
                    batch =>
                    {
                        _underlyingRepository.InsertDocuments(batch.ToArray()).Wait();
                    });
            });
        }

        public async Task InsertAddins(AddinDao[] reportAddins)
        {
            var batches = reportAddins.Batch(BatchSize);

            await Task.Factory.StartNew(() =>
            {
                Parallel.ForEach(
                    batches,
                    new ParallelOptions { MaxDegreeOfParallelism = BatchDegreeOfParallelism },
                    batch =>
                    {
                        _underlyingRepository.InsertAddins(batch.ToArray()).Wait();
                    });
            });
        }

        public event EventHandler<SqlInsertedRowsEventArgs> RowsInserted
        {
            // Handlers subscribe to the wrapped repository directly, so it is the sender, and with
            // SqlReportRepository one event arrives per batch, possibly from several threads at
            // once.
            add => _underlyingRepository.RowsInserted += value;
            remove => _underlyingRepository.RowsInserted -= value;
        }
    }
}
