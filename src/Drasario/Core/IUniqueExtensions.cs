using System.Collections.Generic;

namespace Drasario.Core
{
    /// <summary>
    /// Use this to avoid allocation when a certain instance do a FindLocal for another instance
    /// </summary>
    public static class IUniqueExtensions
    {
        /// <summary>
        /// Linear search in the list to find the instance matching the searched UniqueId
        /// </summary>
        public static T FindNoAlloc<T>(this IReadOnlyList<T> list, UniqueId uniqueId) where T : class, IUnique
        {
            // Uses an index loop over IReadOnlyList instead of foreach or LINQ, so no enumerator
            // is allocated.
            int listCount = list.Count;
            for (int i = 0; i < listCount; ++i)
            {
                T instance = list[i];
                // Null entries are skipped, and the first match wins when ids repeat.
                if (instance != null && instance.UniqueId == uniqueId)
                {
                    return instance;
                }
            }

            return null;
        }

        /// <summary>
        /// Linear search in the list to find the instance's index matching the searched UniqueId
        /// </summary>
        public static int FindIndexNoAlloc<T>(this IReadOnlyList<T> list, UniqueId uniqueId) where T : class, IUnique
        {
            int listCount = list.Count;
            for (int i = 0; i < listCount; ++i)
            {
                T instance = list[i];
                if (instance != null && instance.UniqueId == uniqueId)
                {
                    return i;
                }
            }

            // -1 means no entry has this id.
            return -1;
        }
    }
}
