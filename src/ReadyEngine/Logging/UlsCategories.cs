using Microsoft.Office.Web.OfficeMarketplace.Shared.Logging;

namespace Microsoft.Office.AppCompat.ReadyEngine.Logging
{
    /// <summary>
    /// ULS log categories of the Readiness engine
    /// </summary>
    public static class UlsCategories
    {
        /// <summary>
        /// Readiness report
        /// </summary>
        public static Category Report { get; } = new Category("Report");
    }
}
