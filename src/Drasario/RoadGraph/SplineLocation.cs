/*
 * Holds one point on an arc's cubic Bezier: the arc index, the curve parameter, the length along
 * the curve up to it, the world position and a set flag.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
	/// <summary>
    /// Regroup parameters for de Casteljau evaluation
    /// </summary>
    public struct SplineLocation
    {
		public int ArcIndex;
		public float BezierTime;
		public float BezierLength;
        public Vector3 Position;
        public bool Initialized;

		public static SplineLocation FromArcTime<TNode, TArc>(TArc arc, float arcTime) where TNode:SplineNode<TNode, TArc> where TArc:SplineArc<TNode, TArc>
		{
			SplineLocation location;

			CubicBezier bezier = arc.GetBezier();

			location.ArcIndex = arc.Index;
			location.BezierTime = arcTime;
			location.BezierLength = bezier.ComputeTimeToLength(arcTime, 10);
			location.Position = bezier.GetPosition(arcTime);
			// A default value leaves this false, which the nearest-spline searches check before
			// trusting a location.
			location.Initialized = true;

			return location;
		}
	}
}
