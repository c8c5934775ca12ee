/*
 * Sets up Entity Framework migrations for SqlReportDbContext.
 */
namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Migrations
{
    using System.Data.Entity;
    using System.Data.Entity.Migrations;

    internal sealed class Configuration : DbMigrationsConfiguration<SqlReportDbContext>
    {
        public Configuration()
        {
            // With this off, schema changes come only from explicit migration classes such as
            // RemoveProposedCodeColumn.
            AutomaticMigrationsEnabled = false;
        }

        /// <summary>
        /// Adds no data after migrations run.
        /// </summary>
        protected override void Seed(SqlReportDbContext context)
        {
        }
    }
}
