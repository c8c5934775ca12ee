/*
 * Declares how reports, with their VBA document and add-in rows, are written asynchronously to a
 * SQL database set up through Initialize, and exposes a RowsInserted event carrying details of
 * inserted rows.
 */
namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql
{
    using Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model;
    using System;
    using System.Data.SqlClient;
    using System.Threading.Tasks;

    public interface ISqlReportRepository
    {
        void Initialize(string connectionString, string providerInvariantName, SqlCredential sqlCredential);

        /// <summary>
        /// The returned task yields a ReportDao, so callers get a report object back from the
        /// insert.
        /// </summary>
        Task<ReportDao> InsertReport(ReportDao report);

        Task UpdateReport(ReportDao report);

        Task InsertDocuments(VbaDocumentDao[] reportDocuments);

        Task InsertAddins(AddinDao[] reportAddins);

        event EventHandler<SqlInsertedRowsEventArgs> RowsInserted;
    }
}
