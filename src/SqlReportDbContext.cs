/*
 * Entity Framework context that maps the report, document, addin and VBA analysis classes into the
 * Readiness schema and links them by foreign keys. Each constructor registers a migrations
 * initializer, so the first use of a context brings the database to the latest migration;
 * SqlReportRepository passes in its own connection and lets the context dispose it.
 */
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Migrations;
using Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql
{
    /// <summary>
    /// Database context for Report SQL database
    /// </summary>
    public class SqlReportDbContext : DbContext
    {
        public static string ReadinessReportSchemaName => "Readiness";

        public SqlProviderServices SqlProviderServices { get; } = SqlProviderServices.Instance;

        public SqlReportDbContext()
        {
            // Passing true makes migrations use the connection of the context being initialized
            // rather than one looked up from configuration; SetInitializer is global for this
            // context type, so each construction replaces it with an equivalent one.
            var initializer = new MigrateDatabaseToLatestVersion<SqlReportDbContext, Configuration>(true);
            Database.SetInitializer(initializer);
        }

        public SqlReportDbContext(DbConnection connection, bool contextOwnsConnection)
            : base(connection, contextOwnsConnection)
        {
            var initializer = new MigrateDatabaseToLatestVersion<SqlReportDbContext, Configuration>(true);
            Database.SetInitializer(initializer);
        }

        /// <summary>
        /// Configures the default schema and the relationships between report entities
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.HasDefaultSchema(ReadinessReportSchemaName);

            // WithRequired makes every document and addin row depend on an existing report, and
            // every analysis result, reference and remediation on an existing document, so parents
            // must be saved first and their Id copied into ReportId or DocumentId.
            modelBuilder.Entity<ReportDao>().HasMany(r => r.VbaDocuments).WithRequired().HasForeignKey(d => d.ReportId);
            modelBuilder.Entity<ReportDao>().HasMany(r => r.Addins).WithRequired().HasForeignKey(d => d.ReportId);

            modelBuilder.Entity<VbaDocumentDao>().HasMany(r => r.AnalysisResults).WithRequired().HasForeignKey(d => d.DocumentId);
            modelBuilder.Entity<VbaDocumentDao>().HasMany(r => r.References).WithRequired().HasForeignKey(d => d.DocumentId);
            modelBuilder.Entity<VbaDocumentDao>().HasMany(r => r.Remediations).WithRequired().HasForeignKey(d => d.DocumentId);

            modelBuilder.Entity<VbaAnalysisResultDao>().HasMany(r => r.Violations).WithRequired().HasForeignKey(d => d.AnalysisResultId);

            base.OnModelCreating(modelBuilder);
        }

        /// <inheritdoc cref="DbContext" />
        public virtual DbSet<ReportDao> Reports { get; set; }

        /// <inheritdoc cref="DbContext" />
        public virtual DbSet<VbaDocumentDao> Documents { get; set; }

        /// <inheritdoc cref="DbContext" />
        public virtual DbSet<AddinDao> Addins { get; set; }
    }
}
