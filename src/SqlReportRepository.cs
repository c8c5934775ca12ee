/*
 * Writes readiness reports, VBA documents and addins to SQL Server through Entity Framework,
 * opening a new connection and SqlReportDbContext for each call so that calls share no context
 * state. Initialize stores the connection string and optional credential, ensures the database
 * exists and sets a flag; every other method checks that flag first and throws
 * InvalidOperationException when it is false. Inserts raise RowsInserted after a successful save
 * with the number of rows written, and BatchingSqlReportRepository forwards this event to its own
 * subscribers.
 */
using Microsoft.Internal.Diagnostics;
using Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Migrations;
using Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model;
using Microsoft.Office.AppCompat.ReadyEngine.Logging;
using Microsoft.Office.Web.OfficeMarketplace.Shared.Logging;
using Microsoft.Office.Web.OfficeMarketplace.Shared.Validation;
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql
{
    /// <summary>
    /// Creates report entry in database, stores it's data into database
    /// </summary>
    public class SqlReportRepository : ISqlReportRepository
    {
        /// <summary>
        /// SQL connection string
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// Indicates whether the repository is initialized or not
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// Credentials to use when connecting to a SQL database
        /// </summary>
        private SqlCredential _sqlCredential = null;

        /// <summary>
        /// Initializes this repository for use
        /// </summary>
        public virtual void Initialize(string connectionString, string providerInvariantName, SqlCredential sqlCredential)
        {
            Code.ExpectsNotNullOrWhiteSpaceArgument(connectionString, nameof(connectionString), TaggingUtilities.ReserveTag(0x2384C610));
            Code.ExpectsNotNullOrWhiteSpaceArgument(providerInvariantName, nameof(providerInvariantName), TaggingUtilities.ReserveTag(0x2384C611));

            // The fields are set before any database work, so if creation below throws they hold
            // the new values while the initialized flag keeps its earlier value.
            _connectionString = connectionString;
            _sqlCredential = sqlCredential;

            using (var connection = InitiateConnection())
            {
                using (var createOrUpdateContext = new SqlReportDbContext(connection, contextOwnsConnection: true))
                {
                    // The context owns the connection, so leaving the using blocks closes it;
                    // CreateIfNotExists leaves an existing database untouched.
                    createOrUpdateContext.Database.CreateIfNotExists();

                    // Opening the database before it was created left a failed login in the connection pool
                    SqlConnection.ClearPool(connection);
                }
            }

            ULSLogging.LogVerboseTag(0x2384B6DF, UlsCategories.Report, "Database has been created \\ upgraded");
            // Set last, so a throw anywhere above leaves later calls rejected by
            // EnsureRepositoryIsInitialized unless an earlier Initialize already succeeded.
            _isInitialized = true;
        }

        /// <summary>
        /// Make sure the repository is initialized before calling methods that access the database
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void EnsureRepositoryIsInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("The repository is not initialized");
            }
        }

        /// <summary>
        /// Inserts report into database
        /// </summary>
        public virtual async Task<ReportDao> InsertReport(ReportDao report)
        {
            EnsureRepositoryIsInitialized();

            using (var connection = InitiateConnection())
            {
                using (var context = new SqlReportDbContext(connection, contextOwnsConnection: true))
                {
                    context.Reports.Add(report);
                    // SaveChangesAsync writes the row and fills the identity Id back into the same
                    // report instance, which is what the caller gets back; a failing save throws
                    // before the event is raised.
                    await context.SaveChangesAsync();
                    RowsInserted?.Invoke(this, new SqlInsertedRowsEventArgs(typeof(ReportDao), insertedRowsCount: 1));
                    ULSLogging.LogVerboseTag(0x2384B6E0, UlsCategories.Report, "Report #{0} has been created", report.Id, report.Status.ToString("G"));

                    return report;
                }
            }
        }

        /// <summary>
        /// Updates report in database
        /// </summary>
        public virtual async Task UpdateReport(ReportDao report)
        {
            EnsureRepositoryIsInitialized();

            using (var connection = InitiateConnection())
            {
                using (var context = new SqlReportDbContext(connection, contextOwnsConnection: true))
                {
                    // SingleAsync throws InvalidOperationException when no report has this Id.
                    // Only Status and CompletedOn are copied onto the tracked row, so changes to
                    // any other field of the argument are not saved, and no RowsInserted event
                    // follows an update.
                    ReportDao currentReport = await context.Reports.SingleAsync(x => x.Id == report.Id);

                    currentReport.Status = report.Status;
                    currentReport.CompletedOn = report.CompletedOn;

                    await context.SaveChangesAsync();
                    ULSLogging.LogVerboseTag(0x2384B6E1, UlsCategories.Report, "Report #{0} has been updated with status {1}", report.Id, report.Status.ToString("G"));
                }
            }
        }

        /// <summary>
        /// Inserts documents into database
        /// </summary>
        public virtual async Task InsertDocuments(VbaDocumentDao[] reportDocuments)
        {
            EnsureRepositoryIsInitialized();

            using (var connection = InitiateConnection())
            {
                using (var context = new SqlReportDbContext(connection, contextOwnsConnection: true))
                {
                    try
                    {
                        // Turning off automatic change detection keeps AddRange from scanning
                        // tracked entities on every add; the finally block turns it back on
                        // whether or not the save throws.
                        context.Configuration.AutoDetectChangesEnabled = false;

                        context.Documents.AddRange(reportDocuments);
                        await context.SaveChangesAsync();
                        // The count is the array length, so an empty array still raises the event
                        // with 0 after a save that writes nothing.
                        RowsInserted?.Invoke(this, new SqlInsertedRowsEventArgs(typeof(VbaDocumentDao), insertedRowsCount: reportDocuments.Length));
                        ULSLogging.LogVerboseTag(0x2384B6E2, UlsCategories.Report, "{0} documents have been inserted into SQL", reportDocuments.Length);
                    }
                    finally
                    {
                        context.Configuration.AutoDetectChangesEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Inserts addins into database
        /// </summary>
        public virtual async Task InsertAddins(AddinDao[] reportAddins)
        {
            EnsureRepositoryIsInitialized();

            using (var connection = InitiateConnection())
            {
                using (var context = new SqlReportDbContext(connection, contextOwnsConnection: true))
                {
                    try
                    {
                        context.Configuration.AutoDetectChangesEnabled = false;

                        context.Addins.AddRange(reportAddins);
                        await context.SaveChangesAsync();
                        // Same pattern as documents: with 30 addins the event reports 30 rows of
                        // type AddinDao once the single SaveChangesAsync succeeds.
                        RowsInserted?.Invoke(this, new SqlInsertedRowsEventArgs(typeof(AddinDao), insertedRowsCount: reportAddins.Length));
                        ULSLogging.LogVerboseTag(0x2384B6E3, UlsCategories.Report, "{0} addins have been inserted into SQL", reportAddins.Length);
                    }
                    finally
                    {
                        context.Configuration.AutoDetectChangesEnabled = true;
                    }
                }
            }
        }

        /// <inheritdoc cref="ISqlReportRepository.RowsInserted" />
        public event EventHandler<SqlInsertedRowsEventArgs> RowsInserted;

        /// <summary>
        /// Initiates SqlConnection instance using the connection string and the credential if they are setup
        /// </summary>
        private SqlConnection InitiateConnection()
        {
            // With a credential, the connection string must not carry a user id, password or
            // integrated security, or the SqlConnection constructor throws ArgumentException.
            if (_sqlCredential != null)
            {
                return new SqlConnection(_connectionString, _sqlCredential);
            }
            else
            {
                return new SqlConnection(_connectionString);
            }
        }
    }
}
