// Stand-in for the maker's shared ULS logging library (OfficeMarketplace.Shared.Logging), which can't be had here:
// only the members that the report library calls, writing through System.Diagnostics.Trace.
using System.Diagnostics;
using System.Globalization;

namespace Microsoft.Office.Web.OfficeMarketplace.Shared.Logging
{
    /// <summary>
    /// Log category
    /// </summary>
    public class Category
    {
        public Category(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Category name
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// ULS logging
    /// </summary>
    public static class ULSLogging
    {
        /// <summary>
        /// Writes one verbose line with its tag, category and formatted message
        /// </summary>
        public static void LogVerboseTag(uint tagId, Category category, string message, params object[] parameters)
        {
            Trace.WriteLine($"0x{tagId:X8} {category.Name} Verbose: {string.Format(CultureInfo.InvariantCulture, message, parameters)}");
        }
    }
}
