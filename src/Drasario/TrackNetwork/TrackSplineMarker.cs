using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [System.Serializable]
    public class TrackSplineMarker
    {
        /// <summary>
        /// Serialized so the marker's road location is stored with the scene.
        /// </summary>
        [SerializeField]
        public TrackRoadLocation location;
    }
}
