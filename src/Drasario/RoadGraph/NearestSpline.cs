using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.RoadGraph
{
	public class NearestSpline
	{
		/// <summary>
		/// Scans every enabled arc, sampling each 20 times. If no arc is enabled the result falls
		/// back to arc 0 at time 0.
		/// </summary>
		public static SplineLocation GetNearest<TNode, TArc>(Graph<TNode, TArc> graph, Vector3 position) where TNode : SplineNode<TNode, TArc>
							where TArc : SplineArc<TNode, TArc>
		{
			SplineLocation location = default(SplineLocation);
			location.ArcIndex = 0;
			location.Initialized = true;

			float shortestDist = float.MaxValue;
			for (int i = 0; i < graph.Arcs.Count; ++i)
			{
				TArc arc = graph.Arcs[i];
				if(!arc.Enabled)
					continue;

				float dist, arcDist;
				float splineTime = arc.GetBezier().ComputeNearestTime(position, out dist, out arcDist, 20);

				if (dist < shortestDist)
				{
					shortestDist = dist;
					location.ArcIndex = i;
					location.BezierTime = splineTime;
					location.BezierLength = arcDist;
				}
			}
			// The position is evaluated once, for the winning arc only.
			location.Position = graph.Arcs[location.ArcIndex].GetBezier().GetPosition(location.BezierTime);
			return location;
		}

		/// <summary>
		/// Incremental search: reuses the previous arc and its neighbours while the new point stays
		/// close.
		/// </summary>
		public static SplineLocation GetNearest<TNode, TArc>(Graph<TNode, TArc> graph, Vector3 position, SplineLocation previousResult) where TNode : SplineNode<TNode, TArc>
				where TArc : SplineArc<TNode, TArc>
		{
			if (!previousResult.Initialized)
			{
				return GetNearest<TNode, TArc>(graph, position);
			}

			TArc arc = graph.Arcs[previousResult.ArcIndex];

			// Compute squared length of the arc
			float arcLengthSquared = (arc.SourceNode.Position - arc.TargetNode.Position).sqrMagnitude;

			// If the new clic is too far from previous corresponding arc, return the normal result.
			if ((position - previousResult.Position).sqrMagnitude > arcLengthSquared)
			{
				return GetNearest<TNode, TArc>(graph, position);
			}

			// Otherwise only test the previous arc and its neighbours

			// default result
			SplineLocation location = default(SplineLocation);
			location.ArcIndex = 0;
			location.Initialized = true;

			float shortestDist = float.MaxValue;
			float dist, arcDist;

			// Try previous arc with new position.
			float splineTime = arc.GetBezier().ComputeNearestTime(position, out dist, out arcDist, 20);

			if (dist < shortestDist)
			{
				shortestDist = dist;
				location.ArcIndex = arc.Index;
				location.BezierTime = splineTime;
				location.BezierLength = arcDist;
			}

			// test all arcs of the source node
			ArcCollection<TArc> arcComingFromSource = arc.SourceNode.Arcs;
			for (int i = 0; i < arcComingFromSource.Count; ++i)
			{
				TArc arcC = arcComingFromSource[i];
				// A disabled neighbour is skipped, but the previous arc itself is tested even if
				// it has since been disabled.
				if (arcC == arc || !arcC.Enabled)
				{
					continue;
				}

				splineTime = arcC.GetBezier().ComputeNearestTime(position, out dist, out arcDist, 20);

				if (dist < shortestDist)
				{
					shortestDist = dist;
					location.ArcIndex = arcC.Index;
					location.BezierTime = splineTime;
					location.BezierLength = arcDist;
				}
			}

			// test all arcs of the target node
			ArcCollection<TArc> arcComingFromTarget = arc.TargetNode.Arcs;
			for (int i = 0; i < arcComingFromTarget.Count; ++i)
			{
				TArc arcC = arcComingFromTarget[i];
				if (arcC == arc || !arcC.Enabled)
				{
					continue;
				}

				splineTime = arcC.GetBezier().ComputeNearestTime(position, out dist, out arcDist, 20);

				if (dist < shortestDist)
				{
					shortestDist = dist;
					location.ArcIndex = arcC.Index;
					location.BezierTime = splineTime;
					location.BezierLength = arcDist;
				}
			}

			location.Position = graph.Arcs[location.ArcIndex].GetBezier().GetPosition(location.BezierTime);
			return location;
		}

		/// <summary>
		/// Translate mouse position into graph location.
		/// </summary>
		/// <param name="ray">The ray intersecting spline locations we want to locate</param>
		/// <param name="previousLocation">Previous location we've found</param>
		/// <param name="newLocation">New spline location storing bezier evaluation.</param>
		/// <param name="hitpoint">3d location where is hold the symplinified mouse position</param>
		public static bool GetNearest<TNode, TArc>(Graph<TNode, TArc> graph, Ray ray, ref SplineLocation previousLocation, ref SplineLocation newLocation, out Vector3 hitpoint) where TNode : SplineNode<TNode, TArc>
				where TArc : SplineArc<TNode, TArc>
		{
			// Unity's Plane(normal, d) holds the points with dot(normal, p) + d = 0, so d = -y
			// gives the horizontal plane at the previous height. Example: a previous y of 5 gives
			// a plane at y = 5.
			float planeHeight = previousLocation.Initialized ? -previousLocation.Position.y : 0.0f;

			// Compute plan hit
			Plane plane = new Plane(Vector3.up, planeHeight);

			float dist;

			// if no intersection then returns zero solution
			if (plane.Raycast(ray, out dist) == false)
			{
				hitpoint = Vector3.zero;
				return false;
			}

			hitpoint = ray.GetPoint(dist);

			// Search nearest spline and hold the result in the spline location.
			newLocation = GetNearest<TNode, TArc>(graph, hitpoint);
			// The single-position search always sets Initialized, so this branch does not return
			// false in the shown code.
			if (newLocation.Initialized == false)
			{
				return false;
			}

			return true;
		}

        /// <summary>
        /// Searches only the given arc groups and falls back to the whole graph when none of them
        /// has an enabled arc.
        /// </summary>
        public static SplineLocation GetNearest(RoadGraph graph, Vector3 position, List<ArcList<RoadArc>> blockArcs, int bezierSliceCount = 20)
        {

            // default result
            SplineLocation location = default(SplineLocation);
            location.ArcIndex = 0;
            location.Initialized = true;

            float shortestDist = float.MaxValue;
            RoadArc closestArc = null;
            for (int c = 0; c < blockArcs.Count; ++c)
            {
                ArcList<RoadArc> arcs = blockArcs[c];
                for (int i = 0; i < arcs.Count; ++i)
                {
                    RoadArc arc = arcs[i];
                    if (!arc.Enabled)
                        continue;

                    float dist, arcDist;
                    float splineTime = arc.GetBezier().ComputeNearestTime(position, out dist, out arcDist, bezierSliceCount);

                    if (dist < shortestDist)
                    {
                        shortestDist = dist;
                        location.ArcIndex = arc.Index;
                        location.BezierTime = splineTime;
                        location.BezierLength = arcDist;
						closestArc = arc;
                    }
                }
            }

            if(closestArc != null)
                location.Position = closestArc.GetBezier().GetPosition(location.BezierTime);
            else
			{
				location = NearestSpline.GetNearest<RoadNode, RoadArc>(graph, position);
			}
            return location;
		}
	}
}
