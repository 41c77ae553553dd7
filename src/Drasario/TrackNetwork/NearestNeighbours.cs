/*
 * Pairs each source point with a neighbour point by distance and returns, for each source index,
 * the chosen neighbour index or -1. FindExclusive matches greedily: it repeatedly takes the
 * closest remaining source-neighbour pair overall, so no neighbour is given to two sources. Find
 * instead hands each neighbour only to the source nearest to it, then gives each source the
 * closest neighbour it kept. Both compute every source-to-neighbour distance up front.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// bad tmp class for TrimLogic, Search algo is odd, but so far it works
    /// </summary>
    public class NearestNeighbours
    {
        /// <summary>
        /// A distance paired with an index; in the sorted lists the index is a neighbour, while in
        /// Find's per-neighbour minimum it is a source.
        /// </summary>
        class DistanceIndex
        {
            public float Distance;
            public int   Index;

            public DistanceIndex(float distance, int index)
            {
                Distance = distance;
                Index    = index;
            }
        }

        public static List<int> FindExclusive(List<Vector3> sources, List<Vector3> neighbours)
        {
            List<DistanceIndex>[] distances = new List<DistanceIndex>[sources.Count];

            for (int s = 0; s < sources.Count; s++)
            {
                distances[s] = new List<DistanceIndex>();    
                for (int n = 0; n < neighbours.Count; n++)
                {
                    float dist = Vector3.Distance(sources[s], neighbours[n]);
                    distances[s].Add(new DistanceIndex(dist, n));
                }
            }

            for (int s = 0; s < sources.Count; s++)
            {
                // Sorted ascending, so element 0 of each list is that source's nearest neighbour
                // still unclaimed.
                distances[s].Sort(delegate(DistanceIndex a, DistanceIndex b) { return a.Distance.CompareTo(b.Distance); });
            }

            List<int> result = new List<int>();
            
            // contains indices of remaining src's
            List<int> remaining = new List<int>();

            for (int s = 0; s < sources.Count; s++)
            {
                remaining.Add(s);
                result.Add(-1);
            }

            // Example: sources A and B, neighbours X and Y, with A–X 1, B–X 2, B–Y 5. A takes X
            // first, X is dropped from B's list, and B then takes Y.
            while (remaining.Count > 0)
            {
                # region _
                // find the closest from remaining j
                float dist = float.MaxValue;
                int srcOfMin = -1;
                for (int j = 0; j < remaining.Count; j++)
                {
                    int srcIdx = remaining[j];
                    if (distances[srcIdx].Count == 0)
                        continue;

                    float closestDist = distances[srcIdx][0].Distance;
                    if (closestDist < dist)
                    {
                        dist = closestDist;
                        srcOfMin = srcIdx;
                    }
                }



                // Sources not yet matched when this happens keep the -1 set above.
                if (srcOfMin == -1) // means our neighbours has less items than sources
                    break;

                int closestIdx = distances[srcOfMin][0].Index;
                result[srcOfMin] = closestIdx;

                // remove from remaining
                remaining.Remove(srcOfMin);

                // The claimed neighbour is removed from every source's list, matched ones
                // included, so it can't be chosen again.
                for (int s = 0; s < sources.Count; s++)
                {
                    for (int d=0; d<distances[s].Count; d++)
                        if (distances[s][d].Index == closestIdx)
                        {
                            distances[s].RemoveAt(d);
                            break;
                        }
                }
                #endregion
            }

            return result;

        }

        public static List<int> Find(List<Vector3> sources, List<Vector3> neighbours)
        {
            List<DistanceIndex>[]   distances = new List<DistanceIndex>[sources.Count];
            DistanceIndex[]         neighbourMinDistIndex = new DistanceIndex[neighbours.Count];

            for (int s=0; s<sources.Count; s++)
            {
                distances[s] = new List<DistanceIndex>();

                for (int n = 0; n < neighbours.Count; n++)
                {
                    float dist = Vector3.Distance(sources[s], neighbours[n]);

                    // The first source takes every neighbour. A later source takes a neighbour
                    // over only when strictly closer, so on ties the earlier source keeps it.
                    if (s == 0)
                    {
                        neighbourMinDistIndex[n] = new DistanceIndex(dist, 0); // 0 index for s doesn't actually matter
                        distances[s].Add(new DistanceIndex(dist, n));
                    }
                    else if (dist < neighbourMinDistIndex[n].Distance)
                    {

                        // remove from previous distances
                        List<DistanceIndex> distToRemove = distances[neighbourMinDistIndex[n].Index];
                        // Drops the neighbour from the source that held it, so each neighbour
                        // lives in exactly one list.
                        for (int i = distToRemove.Count - 1; i >= 0; i--)
                        {
                            if (distToRemove[i].Index == n)
                                distToRemove.RemoveAt(i);
                        }


                        distances[s].Add(new DistanceIndex(dist, n));

                        neighbourMinDistIndex[n].Distance = dist;
                        neighbourMinDistIndex[n].Index = s;
                    }
                }

                distances[s].Sort(delegate (DistanceIndex a, DistanceIndex b) { return a.Distance.CompareTo(b.Distance); });

            }

            List<int> closest = new List<int>();

            for (int s = 0; s < sources.Count; s++)
            {
                // A source nearest to no neighbour gets -1; since each neighbour sits in one list,
                // no two sources return the same neighbour.
                if (distances[s].Count == 0)
                    closest.Add(-1);
                else
                {
                    int target = distances[s][0].Index;
                    closest.Add(target);
                }
            }

            return closest;
        }
    }
}
