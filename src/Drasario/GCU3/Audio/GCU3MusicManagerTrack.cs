using System.ComponentModel;
using Drasario.Common;
using UnityEngine.Timeline;

namespace Drasario.GCU3.Audio
{
    /// <summary>
    /// Specific handling of music events inside the <see cref="UnityEngine.Timeline"/> (that is to say cinematics), leveraging the <see cref="GCU3MusicManager"/>.
    /// </summary>
    [DisplayName("GCU3/Music Track")]
    [TrackClipType(typeof(IGCU3MusicPlayableAsset))]
    [TrackColor(0.066f, 0.134f, 0.244f)]
    public class GCU3MusicManagerTrack : TrackAsset
    {
    }
}
