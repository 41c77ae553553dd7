/*
 * Helpers that call Delete on each entry of a list, or on each value of a dictionary, and then
 * clear the collection so it stays usable but empty. A null collection is a no-op and null entries
 * are skipped.
 */
using System.Collections.Generic;

namespace Drasario.Common
{
    public static class IDeletableHelper
    {
        public static void DeleteList<t_Entry>(this List<t_Entry> list) where t_Entry : IDeletable
        {
            if (list == null)
            {
                return;
            }

            // The count is read once, so Delete implementations must not add items to or remove
            // items from this list.
            int entryCount = list.Count;
            for(int entryIndex = 0; entryIndex < entryCount; ++entryIndex)
            {
                // The as-cast yields null for null entries, which are skipped.
                IDeletable entry = list[entryIndex] as IDeletable;
                if(entry != null)
                {
                    entry.Delete();
                }
            }

            list.Clear();
        }

        public static void DeleteDictionary<t_Key, t_Value>(Dictionary<t_Key, t_Value> dictionary) where t_Value : IDeletable
        {
            if (dictionary == null)
            {
                return;
            }

            // Values is enumerated directly, so a Delete that modifies this dictionary would make
            // the enumeration throw.
            foreach (t_Value dictionaryEntry in dictionary.Values)
            {
                if (dictionaryEntry != null)
                {
                    dictionaryEntry.Delete();
                }
            }

            dictionary.Clear();
        }
    }
}
