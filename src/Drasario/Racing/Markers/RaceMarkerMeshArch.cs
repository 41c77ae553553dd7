/*
 * Arch marker that resets itself to its parent's origin and lines the left and right objects up
 * with the middle one along z.
 */
using UnityEngine;

namespace Drasario.Racing.Markers
{
	public class RaceMarkerMeshArch : IRaceMarkerMesh
	{
		[SerializeField]
		private GameObject _left = null;

		[SerializeField]
		private GameObject _middle = null;

		[SerializeField]
		private GameObject _right = null;

		public override void PlaceMesh(float splineTime)
		{
			transform.localPosition = Vector3.zero;
			transform.localRotation = Quaternion.identity;

			//match left and right z with the middle one
			float middleLocalPositionZ = _middle.transform.localPosition.z;

			Vector3 leftLocalPosition = _left.transform.localPosition;
			leftLocalPosition.z = middleLocalPositionZ;
			_left.transform.localPosition = leftLocalPosition;

			Vector3 rightLocalPosition = _right.transform.localPosition;
			rightLocalPosition.z = middleLocalPositionZ;
			_right.transform.localPosition = rightLocalPosition;
		}
	}
}
