/*
 * Enumerations for spline selection, arc direction, path expansion, node handling modes and forced
 * starting direction, plus a plain struct for a coordinate frame.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RoadGraph
{
	public enum SplineSelectionType
	{
		Node,
		Arc,
		TangentIn,
		TangentOut
	}

	public enum ArcForbiddenDirection
	{
		Regular,
		Reversed,
		Both

	}

	public enum PathExpandAlgorithm
	{
		LeastDeviation
	}

	public enum SplineNodeHandlerMode
	{
		SelectNodes,
		SelectSubGraph,
		Weld
	}

	public enum StartingArcForcedDirection
	{
		None,
		Forced_Regular,
		Forced_Reverse
	}

	/// <summary>
	/// Holds an origin, three axis vectors and a per-axis scale as public fields.
	/// </summary>
	public struct CoordinateSystem3D
	{
		public Vector3 Origin;
		public Vector3 Binormal;
		public Vector3 Normal;
		public Vector3 Tangent;
		public Vector3 Scale;
    }
}
