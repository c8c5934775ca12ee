using System;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql
{
    /// <summary>
    /// Event args for SqlReportRepository.RowsInserted event
    /// </summary>
    public class SqlInsertedRowsEventArgs : EventArgs
    {
        /// <summary>
        /// Arguments are stored as given, with no null or range checks.
        /// </summary>
        public SqlInsertedRowsEventArgs(
            Type entityType,
            int insertedRowsCount)
        {
            EntityType = entityType;
            InsertedRowsCount = insertedRowsCount;
        }

        /// <summary>
        /// Type of inserted SQL rows
        /// </summary>
        public Type EntityType { get; }

        /// <summary>
        /// Count of rows added by single save operation in SQL
        /// </summary>
        public int InsertedRowsCount { get; }
    }
}
