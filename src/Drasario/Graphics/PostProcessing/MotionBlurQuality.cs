/*
 * Quality asset with the same shape as CheapMotionBlurQuality: a read-only preset plus a shutter
 * flag and shutter value that can be changed at runtime. It differs in defaulting the preset to
 * High rather than the first enum value.
 */
using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    /// <summary>
    /// Use this class to specify MotionBlur quality
    /// </summary>
    [CreateAssetMenu(order = 0, fileName = nameof(MotionBlurQuality), menuName = "Drasario/Graphics/SRP/PostProcessQuality/" + nameof(MotionBlurQuality))]
    public class MotionBlurQuality : PostProcessQuality
    {
        public enum MotionBlurQualityPreset
        {
            Low,
            Medium,
            High
        };

        [HideInInspector]
        public MotionBlurQualityPreset QualityPreset => _qualityPreset;

        /// <summary>
        /// Explicitly High, whereas CheapMotionBlurQuality leaves its preset at the first value,
        /// Low.
        /// </summary>
        [SerializeField]
        private MotionBlurQualityPreset _qualityPreset = MotionBlurQualityPreset.High;

        /// <summary>
        /// Has a public setter, so it can be changed on the asset at runtime as well as in the
        /// asset.
        /// </summary>
        [HideInInspector]
        public bool UseCameraShutterSpeed
        {
            get { return _useCameraShutterSpeed; }
            set { _useCameraShutterSpeed = value; }
        }

        [SerializeField]
        private bool _useCameraShutterSpeed = true;

        [HideInInspector]
        public float InvShutterSpeed
        {
            get { return _invShutterSpeed; }
            set { _invShutterSpeed = value; }
        }

        /// <summary>
        /// Defaults to 60; nothing here checks its range.
        /// </summary>
        [SerializeField]
        private float _invShutterSpeed = 60.0f;
    }
}
