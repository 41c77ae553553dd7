/*
 * Inspector-serialized settings for one splash image: the sprite, its display time and its fade-in
 * and fade-out times. The display time is an int in milliseconds, while the fades are floats in
 * seconds, so the units differ between fields.
 */
using UnityEngine;

namespace Drasario.Game.Boot
{
    [System.Serializable]
    public struct SplashImageSettings
    {
        [SerializeField]
        public Sprite Sprite;

        [Tooltip("Duration of the display in ms")]
        [SerializeField]
        public int DisplayDurationMs;

        [Tooltip("Duration of the fade in in Seconds")]
        [SerializeField]
        public float FadeInDurationSec;

        [Tooltip("Duration of the fade out in Seconds")]
        [SerializeField]
        public float FadeOutDurationSec;
    }
}
