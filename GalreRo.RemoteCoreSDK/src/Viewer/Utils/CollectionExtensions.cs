using System.Collections.Generic;
using System.Linq;

namespace GalreRo.RemoteCoreSDK.Viewer.Utils
{
    internal static class CollectionExtensions
    {
        /// <summary>
        /// Equal when both are null, or both hold equal items in the same order.
        /// </summary>
        public static bool SequenceEqualList<T>(this List<T> first, List<T> second)
        {
            if (first == null || second == null)
                return first == second;
            return first.SequenceEqual(second);
        }
    }
}
