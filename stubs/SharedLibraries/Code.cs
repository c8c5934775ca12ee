// Stand-in for the maker's shared validation library (OfficeMarketplace.Shared.Validation), which can't be had here:
// only the members that the report library calls.
using System;

namespace Microsoft.Office.Web.OfficeMarketplace.Shared.Validation
{
    /// <summary>
    /// Argument checks
    /// </summary>
    public static class Code
    {
        /// <summary>
        /// Throws ArgumentNullException when the argument is null
        /// </summary>
        public static void ExpectsArgument<T>(T argument, string argumentName, uint tagId)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName, $"Tag 0x{tagId:X8}: {argumentName} is null");
            }
        }

        /// <summary>
        /// Throws ArgumentNullException when the argument is null, ArgumentException when it is empty or white space
        /// </summary>
        public static void ExpectsNotNullOrWhiteSpaceArgument(string argument, string argumentName, uint tagId)
        {
            ExpectsArgument(argument, argumentName, tagId);

            if (string.IsNullOrWhiteSpace(argument))
            {
                throw new ArgumentException($"Tag 0x{tagId:X8}: {argumentName} is empty or white space", argumentName);
            }
        }
    }
}
