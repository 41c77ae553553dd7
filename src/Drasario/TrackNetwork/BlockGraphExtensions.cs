using System.Collections.Generic;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Helper the block graph code calls: an in-place replacement in a list.
    /// </summary>
    public static class BlockGraphExtensions
    {
        /// <summary>
        /// Puts newItem where oldItem stands; does nothing when oldItem is not in the list.
        /// </summary>
        public static void Replace<T>(this List<T> list, T oldItem, T newItem)
        {
            int index = list.IndexOf(oldItem);
            if (index >= 0)
                list[index] = newItem;
        }
    }
}
