/*
 * Checks the guards of SqlReportRepository without a database: Initialize must refuse a null or
 * white-space connection string and an empty provider name, and each write method must throw
 * InvalidOperationException when Initialize was never called.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model;
using Xunit;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Tests
{
    public class SqlReportRepositoryArgumentTests
    {
        [Theory]
        [InlineData(null, "System.Data.SqlClient", "connectionString")]
        [InlineData(" ", "System.Data.SqlClient", "connectionString")]
        [InlineData("Data Source=127.0.0.1", "", "providerInvariantName")]
        public void InitializeRefusesAnEmptyArgument(string connectionString, string providerInvariantName, string argumentName)
        {
            // ThrowsAny also accepts subclasses, so the null case, where an ArgumentNullException
            // is thrown, passes as well as the white-space and empty cases.
            var error = Assert.ThrowsAny<ArgumentException>(() => new SqlReportRepository().Initialize(connectionString, providerInvariantName, null));

            // ParamName must match the third data column, so each row proves which argument was
            // refused.
            Assert.Equal(argumentName, error.ParamName);
        }

        [Fact]
        public async Task CallsBeforeInitializeThrow()
        {
            var repository = new SqlReportRepository();

            await Assert.ThrowsAsync<InvalidOperationException>(() => repository.InsertReport(new ReportDao()));
            await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpdateReport(new ReportDao()));
            await Assert.ThrowsAsync<InvalidOperationException>(() => repository.InsertDocuments(new[] { new VbaDocumentDao() }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => repository.InsertAddins(new[] { new AddinDao() }));
        }
    }
}
