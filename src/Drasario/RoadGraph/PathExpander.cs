/*
 * Grows a path at one end, one arc at a time, choosing the neighbour arc that leads closest in
 * angle to straight ahead. Each loop stops when the added arc lengths reach the requested length,
 * when both ends meet through different arcs, or when the end node has fewer than two arcs. The
 * result is true only if the length was reached. A false result can still leave added arcs on the
 * path.
 */
using System;

namespace Drasario.RoadGraph
{
	public static class PathExpander<TNode, TArc> where TNode:SplineNode<TNode, TArc> where TArc:SplineArc<TNode, TArc>
	{
		public static bool ExpandAtBegin(Path<TNode, TArc> path, float length, PathExpandAlgorithm algorithm)
		{
            if(path == null || path.Arcs.Count == 0)
            {
                return false;
            }

			float currentLength = 0;
			OrientedArc<TNode, TArc> firstStoredArc = new OrientedArc<TNode, TArc>(path.Arcs[0], path.IsReversed(0));
			OrientedArc<TNode, TArc> lastStoredArc = new OrientedArc<TNode, TArc>(path.Arcs[path.Arcs.Count - 1], path.IsReversed(path.Arcs.Count - 1));


			while(!PathExpander<TNode, TArc>.CouldPathBeClosed(firstStoredArc, lastStoredArc) && currentLength < length)
			{
				TNode node = firstStoredArc.SourceNode; // the first node node of path
                // With fewer than two arcs there is no candidate to score, and the deviation
                // search would return null.
                if(node.Arcs.Count < 2)
                {
                    break;
                }

				TArc newArc = PathExpander<TNode, TArc>.EvaluateBestExpandingArc(path, false, algorithm);
				if (newArc != null)
				{
					// The prepended arc must end at the path's first node, so it is flagged
					// reversed when its TargetNode is another node.
					path.AddArcAtBegin(newArc, node != newArc.TargetNode);
					currentLength += newArc.Length;
				}
				else
				{
					return false;
				}

				// Only the start changed, so lastStoredArc keeps its value for the closure test.
				firstStoredArc = new OrientedArc<TNode, TArc>(path.Arcs[0], path.IsReversed(0));
			}

			return currentLength >= length;
		}

        public static bool ExpandAtEnd(Path<TNode, TArc> path, float length, PathExpandAlgorithm algorithm)
        {
            if(path == null)
            {
                return false;
            }

			float currentLength = 0;
			OrientedArc<TNode, TArc> firstStoredArc = new OrientedArc<TNode, TArc>(path.Arcs[0], path.IsReversed(0));
			OrientedArc<TNode, TArc> lastStoredArc = new OrientedArc<TNode, TArc>(path.Arcs[path.Arcs.Count - 1], path.IsReversed(path.Arcs.Count - 1));


			while(!PathExpander<TNode, TArc>.CouldPathBeClosed(firstStoredArc, lastStoredArc) && currentLength < length)
			{
				TNode node = lastStoredArc.TargetNode; // the last node of path
				if(node.Arcs.Count < 2)
				{
					break;
				}

				TArc newArc = PathExpander<TNode, TArc>.EvaluateBestExpandingArc(path, true, algorithm);
                if (newArc != null)
                {
					// The appended arc must start at the last node, so it is flagged reversed when
					// its SourceNode is another node.
					path.AddArcAtEnd(newArc, node != newArc.SourceNode);
					currentLength += newArc.Length;
				}
				else
				{
					return false;
				}

				lastStoredArc = new OrientedArc<TNode, TArc>(path.Arcs[path.Arcs.Count - 1], path.IsReversed(path.Arcs.Count - 1));
			}

			return currentLength >= length;
        }

		static private bool CouldPathBeClosed(OrientedArc<TNode, TArc> arc1, OrientedArc<TNode, TArc> arc2)
		{
			// A single-arc path never counts as closed, because both arguments hold the same arc.
			return arc1.SourceNode == arc2.TargetNode && arc1.Arc != arc2.Arc;
		}

        private static TArc EvaluateBestExpandingArc(Path<TNode, TArc> path, bool expandAtEnd, PathExpandAlgorithm algorithm)
        {
            TArc arc = expandAtEnd ? path.Arcs[path.Arcs.Count - 1] : path.Arcs[0];
            bool reversed = expandAtEnd ? path.IsReversed(path.Arcs.Count - 1) : path.IsReversed(0);
            if (algorithm == PathExpandAlgorithm.LeastDeviation)
            {
				// XOR picks the node to leave from. A last arc that is not reversed gives
				// false^true, which selects its TargetNode and negated TangentOut. A first arc
				// that is not reversed gives false^false, which selects its SourceNode.
				return PathExpander<TNode, TArc>.EvaluateLeastDeviationArc(arc, reversed ^ expandAtEnd);
            }
            throw new NotImplementedException();
        }

        static private TArc EvaluateLeastDeviationArc(TArc followedArc, bool reversed)
        {
            TNode node = reversed ? followedArc.TargetNode : followedArc.SourceNode;
            UnityEngine.Vector3 tangentIn = reversed ? -followedArc.TangentOut : -followedArc.TangentIn;
            UnityEngine.Vector3 center = node.Position;
            TNode targetNode = default(TNode);
            TArc arc = followedArc;
            TArc minArc = default(TArc);
            float minAngle = float.NaN;
            float angle = float.NaN;
            // Runs Count - 1 times, stepping with GetNextArc from the previously returned arc.
            // Example: 3 arcs at the node give 2 scored candidates.
            for(int i = 0; i < node.Arcs.Count - 1; ++i)
            {
                arc = node.GetNextArc(arc, out targetNode);
                // The angle, 0 to 180 degrees, is taken towards the node GetNextArc returns, not
                // along the candidate's own tangent.
                angle = UnityEngine.Vector3.Angle(tangentIn, (targetNode.Position - center));

                // The NaN start lets the first candidate win. On equal angles the earlier
                // candidate is kept.
                if(float.IsNaN(minAngle) || angle < minAngle)
                {
                    minAngle = angle;
                    minArc = arc;
                }
            }
            return minArc;
        }
	}
}
