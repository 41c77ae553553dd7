/*
 * Abstract component that exposes a MarkerModelType set in the inspector and is initialised with
 * its IRaceMarker and RaceMarkerModelSet.
 */
using UnityEngine;

namespace Drasario.Racing.Markers
{
	public abstract class IRaceMarkerObject : MonoBehaviour
	{
		public static readonly string MODEL_GAMEOBJECT_NAME = "MarkerModel";

		public MarkerModelType MarkerType
		{
			get
			{
				return _markerType;
			}
		}

		public abstract void Init(IRaceMarker raceMarker, RaceMarkerModelSet raceMarkerModelSet);

		[SerializeField]
		private MarkerModelType _markerType;
	}
}
