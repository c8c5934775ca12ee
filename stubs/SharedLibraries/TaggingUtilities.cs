// Stand-in for the maker's Microsoft.Internal.Diagnostics library, which can't be had here:
// only the member that the report library calls.
namespace Microsoft.Internal.Diagnostics
{
    /// <summary>
    /// Tags that identify the place in code a check or a log line comes from
    /// </summary>
    public static class TaggingUtilities
    {
        /// <summary>
        /// Reserves the given tag and returns it
        /// </summary>
        public static uint ReserveTag(uint tagId) => tagId;
    }
}
