/*
 * Reduces a base render resolution, either to a capped height that keeps the aspect ratio or by a
 * fixed percentage, depending on _type.
 */
using Drasario.Common.Quality;
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Graphics.Quality
{
    [CreateAssetMenu(fileName = "ResolutionScalingQuality", menuName = "Drasario/Graphics/SRP/Quality/ResolutionScalingQuality", order = 0)]
    public class ResolutionScalingQuality : Common.Quality.Quality
    {
        [FormerlySerializedAs("_maximumBounds")]
        [SerializeField]
        [Range(0.01f, 1.0f)]
        private float _maximumResolutionPercentage = 1.0f;

        [SerializeField]
        private int _maximumHeightResolution = 1080;
            
        [SerializeField]
        private ResolutionScalingType _type;
        /// <summary>
        /// Fixed case: with base 2560x1440, a cap of 1080 and heightRatio 1, the height becomes
        /// 1080 and the width round(1080*2560/1440)=1920, while a smaller base height is kept. Any
        /// other type multiplies both axes by the percentage, unrounded: 0.5 turns 2560x1440 into
        /// 1280x720.
        /// </summary>
        public Vector2 GetClampedResolution(Vector2 baseResolution, float heightRatio)
        {
            if (_type == ResolutionScalingType.Fixed)
            {
                float clampedHeight = Mathf.Min(baseResolution.y, _maximumHeightResolution * heightRatio);
                return new Vector2(Mathf.Round(clampedHeight * (baseResolution.x / baseResolution.y)), clampedHeight);
            }
            
            else
                return baseResolution * _maximumResolutionPercentage;
        }
    }
}
