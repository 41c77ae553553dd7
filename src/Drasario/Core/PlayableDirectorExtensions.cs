/*
 * Extension that starts a playable asset from a chosen time, defaulting to zero.
 */
using UnityEngine.Playables;

namespace Drasario.Core
{
    public static class PlayableDirectorExtensions
    {
        public static void SafePlay(this PlayableDirector playableDirector, PlayableAsset playable, float startTime = 0f)
        {
            // With a null director or asset both steps are skipped silently rather than throwing.
            if (playableDirector != null && playable != null)
            {
                playableDirector.time = startTime;
                playableDirector.Play(playable);
            }
        }
    }
}
