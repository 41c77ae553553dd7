/*
 * Logs the road type or road info name of the current track's sub-environment on demand, through
 * the cached RoadInfoHelper lookups.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.TrackCommon
{
    public class RoadInfoDebugger : MonoBehaviour
    {
        [ShowMethod]
        public void GetCurrentTrackRoadType()
        {
            RoadType type = RoadInfoHelper.GetRoadType(CurrentTrack.SubEnvironment);
            Debug.Log("Current RoadType : " + type);
        }

        [ShowMethod]
        public void GetCurrentTrackRoadInfo()
        {
            RoadInfo info = RoadInfoHelper.GetRoadInfo(CurrentTrack.SubEnvironment);
            // A missing sub-environment logs the default RoadInfo's name.
            Debug.Log("Current RoadInfo : " + info.Name);
        }
    }
}
