/*
 * Report states, numbered implicitly 0, 1 and 2.
 */
namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model
{
    public enum ReportStatusDao
    {
        Started,
        Completed,
        Cancelled
    }
}
