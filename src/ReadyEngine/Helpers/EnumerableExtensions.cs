using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.AppCompat.ReadyEngine.Helpers
{
    /// <summary>
    /// Extensions of sequences
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Splits the sequence into consecutive batches of at most batchSize items, each one materialized
        /// </summary>
        public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> source, int batchSize) => source.Chunk(batchSize);
    }
}
