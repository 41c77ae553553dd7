using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.TrackCommon
{
    /// <summary>
    /// Contains a list of IBank (Clump) to be used in TrackScenery.
    /// </summary>
    [AddComponentMenu("TrackCommon/IBankList(TrackCommon)")]
    public class IBankList : MonoBehaviour
    {
        /// <summary>
        /// FormerlySerializedAs keeps data that was saved under the old field name "Banks".
        /// </summary>
        [FormerlySerializedAs("Banks")] public List<IBank> Items = new List<IBank>();
    }
}
