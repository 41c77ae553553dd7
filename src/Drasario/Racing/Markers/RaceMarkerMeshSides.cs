/*
 * Places two side objects at the racing limit points for the spline time. It first resets them to
 * the parent so they stay there when the lookup returns false. On pipe roads their x and z
 * rotations are zeroed, keeping only rotation about y.
 */
using UnityEngine;

using Drasario.TrackCommon;

namespace Drasario.Racing.Markers
{
	public class RaceMarkerMeshSides : IRaceMarkerMesh
	{
		[SerializeField]
		private GameObject _left = null;

		[SerializeField]
		private GameObject _right = null;

		public override void PlaceMesh(float splineTime)
		{
			_left.transform.localPosition = Vector3.zero;
			_right.transform.localPosition = Vector3.zero;

			RoadInfo roadInfo = RoadInfoHelper.GetCurrentTrackRoadInfo();

			Vector3 left = Vector3.zero, right = Vector3.zero;
			if(ComputeLeftAndRightPositions(_roadComponent.RoadGraph, splineTime, roadInfo.RoadSidesAsRoad, out left, out right))
			{
				_left.transform.position = left;
				_right.transform.position = right;
			}

			if(roadInfo.RoadType == RoadType.Pipe)
			{
				Vector3 eulerAngles = _left.transform.eulerAngles;
				eulerAngles.z = 0;
				eulerAngles.x = 0;
				_left.transform.eulerAngles = eulerAngles;

				eulerAngles = _right.transform.eulerAngles;
				eulerAngles.z = 0;
				eulerAngles.x = 0;
				_right.transform.eulerAngles = eulerAngles;
			}
		}
	}
}
