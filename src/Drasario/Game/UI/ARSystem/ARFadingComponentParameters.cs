/*
 * Asset holding the fade durations and the distance band used by ARFadingComponent. By default
 * both durations are 0.5 and the band runs from 10 to 100 meters.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem
{
    [UseVisualElements]
    public class ARFadingComponentParameters : ScriptableObject
    {
        [SerializeField]
        private float _fadeInDuration = 0.5f;
        public float FadeInDuration { get { return _fadeInDuration; } }

        [SerializeField]
        private float _fadeOutDuration = 0.5f;
        public float FadeOutDuration { get { return _fadeOutDuration; } }

        /// <summary>
        /// Lower bound of the band; elements any closer fade out.
        /// </summary>
        [SerializeField]
        private Distance _minDistance = Distance.FromMeters(10.0f);
        public Distance MinDistance { get { return _minDistance; } }

        [SerializeField]
        private Distance _maxDistance = Distance.FromMeters(100.0f);
        public Distance MaxDistance { get { return _maxDistance; } }
    }
}
