/*
 * Draws a random UniqueId from a pool while steering away from a history of recent picks, and
 * keeps that history. Callers pass the same history list to both methods.
 * TryAddToLastUsedUniqueIdsList appends the newest id at the end, and
 * GetRandomUniqueIdAvoidingLastUsedList walks the list from its end and may clear it.
 */
using System.Collections.Generic;
using Drasario.Common;
using JetBrains.Annotations;
using UnityEngine;

namespace Drasario.Core.Tools
{
    public static class RandomUniqueIdListHelpers
    {
        // Helpers ===============================================================================
        public static UniqueId? GetRandomUniqueIdAvoidingLastUsedList(
            in List<UniqueId> totalList,
            ref List<UniqueId> lastUsedList)
        {
            var totalListCount = totalList.Count;
            if (totalListCount <= 0)
            {
                return null;
            }

            var lastUsedListCount = lastUsedList.Count;
            // With no history, or a single id in the pool, nothing can be avoided, so any pool
            // entry is drawn.
            if (lastUsedListCount <= 0 || totalListCount <= 1)
            {
                return totalList[Random.Range(0, totalListCount)];
            }

            var firstMatchInTotalList = new List<UniqueId>(totalList);

            // Check all from last used list
            for (int lastUsedListIndex = lastUsedListCount - 1; lastUsedListIndex >= 0; lastUsedListIndex--)
            {
                var lastUsedId = lastUsedList[lastUsedListIndex];

                firstMatchInTotalList.RemoveAllNoAlloc(lastUsedId);
                var firstMatchInTotalListCount = firstMatchInTotalList.Count;

                if (firstMatchInTotalListCount <= 0)
                {
                    return null;
                }

                // For example, take pool [A,B] and history [A,B]. Removing B leaves [A], but A is
                // still in the history, so the history is cleared, B is excluded and A is
                // returned.
                if (firstMatchInTotalListCount == 1)
                {
                    var singleMatchInTotalList = firstMatchInTotalList[0];

                    if (!lastUsedList.Contains(singleMatchInTotalList))
                    {
                        return singleMatchInTotalList;
                    }

                    // Takes the last entry of the history list, which
                    // TryAddToLastUsedUniqueIdsList makes the most recently added id.
                    var earliestUsedId = lastUsedList[lastUsedList.Count - 1];
                    lastUsedList.Clear();

                    // Restart again without the earliest used Id, only once
                    firstMatchInTotalList = new List<UniqueId>(totalList);
                    firstMatchInTotalList.RemoveAllNoAlloc(earliestUsedId);
                    firstMatchInTotalListCount = firstMatchInTotalList.Count;

                    if (firstMatchInTotalListCount <= 0)
                    {
                        IDrasarioLogger.LogError<CommonRuntimeTags>($"GetRandomUniqueIdFromCustomList : not enough UniqueId in list");
                        // Falls back to the lone candidate even though it is in the history.
                        return singleMatchInTotalList;
                    }
                    return firstMatchInTotalList[Random.Range(0, firstMatchInTotalListCount)];
                }
            }

            // Two or more candidates remain; for example, pool [A,B,C] with history [C] draws A or
            // B.
            return firstMatchInTotalList[Random.Range(0, firstMatchInTotalList.Count)];
        }

        public static void TryAddToLastUsedUniqueIdsList(
            UniqueId lastUniqueId,
            ref List<UniqueId> lastUsedList,
            int lastUsedListMaxSize)
        {
            // A non-positive size discards the history and records nothing.
            if (lastUsedListMaxSize <= 0)
            {
                lastUsedList.Clear();
                return;
            }

            // Moves an id already present to the end. For example, with max 3 and history [A,B,C],
            // adding B gives [A,C,B], and adding D then trims the front to give [C,B,D].
            lastUsedList.RemoveAllNoAlloc(lastUniqueId);

            lastUsedList.Add(lastUniqueId);

            var countAboveMaxSize = lastUsedList.Count - lastUsedListMaxSize;
            if (countAboveMaxSize > 0)
            {
                lastUsedList.RemoveRange(0, countAboveMaxSize);
            }
        }
    }
}
