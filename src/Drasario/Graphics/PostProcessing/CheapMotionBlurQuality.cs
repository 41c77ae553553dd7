/*
 * Quality asset that picks a motion blur preset (defaulting to Low, the first enum value) and
 * holds two shutter settings. The shutter flag and value have public setters, so they can be
 * changed at runtime on the asset.
 */
using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(CheapMotionBlurQuality), menuName = "Drasario/Graphics/SRP/PostProcessQuality/" + nameof(CheapMotionBlurQuality))]
    public class CheapMotionBlurQuality : PostProcessQuality
    {
        public enum MotionBlurQuality
        {
            Low,
            Medium,
            High
        };

        [HideInInspector]
        public MotionBlurQuality Quality => _quality;

        [SerializeField]
        private MotionBlurQuality _quality;

        /// <summary>
        /// Read and written directly; how it interacts with InvShutterSpeed depends on the code
        /// that consumes this asset.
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
        /// Defaults to 60; nothing here limits its range.
        /// </summary>
        [SerializeField]
        private float _invShutterSpeed = 60.0f;
    }
}
