/*
 * Holds the serializable settings for a ray marcher: an on/off flag, one of four quality levels, a
 * ray bias, a depth thickness and a vignetting amount.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics.Tools
{
    [Serializable]
    public struct RayMarcherQuality
    {
        public enum RayMarchingQuality
        {
            Low = 0,
            Medium = 1,
            High = 2,
            VeryHigh = 3
        }

        [SerializeField] public bool enabled;
        [SerializeField] public RayMarchingQuality quality;
        [SerializeField, Range(0, 1)] public float rayBias;
        [SerializeField] public float depthBufferThickness;
        [SerializeField, Range(0, 0.2f)] public float vignetting;

        /// <summary>
        /// Builds a fresh value on each read; its vignetting of 0.2 sits at the top of that field's
        /// slider range.
        /// </summary>
        public static RayMarcherQuality Default =>
                new RayMarcherQuality()
                {
                    enabled = true,
                    quality = RayMarchingQuality.High,
                    rayBias = 0.4f,
                    depthBufferThickness = 0.005f,
                    vignetting = 0.2f
                };
    }
}
