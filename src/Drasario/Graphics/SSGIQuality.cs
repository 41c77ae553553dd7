/*
 * Holds SSGI settings as an asset with read-only properties, and SSGIModule reads them whenever
 * the quality changes. Enabled and Denoiser decide whether the module runs and whether an NRD
 * denoiser is created. Resolution sets the trace downsample divisor, and the remaining values go
 * to the trace kernel and RayMarcher.
 */
using Drasario.Common.Quality;
using Drasario.Graphics.Tools;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Quality settings for SSGI post process.
    /// </summary>
    [CreateAssetMenu(fileName = "SSGIQuality",
        menuName = "Drasario/Graphics/SRP/Quality/GlobalIllumination/SSGIQuality", order = 0)]
    public class SSGIQuality : Common.Quality.Quality
    {
        #region Serialized Fields

        [SerializeField] private bool _enabled = true;
        [SerializeField] private FallbackType _fallback = FallbackType.ReflectionProbes;
        [SerializeField] private SSGIResolution _resolution = SSGIResolution.Quarter;
        /// <summary>
        /// Sent as a shader int each frame; the range keeps at least one ray per pixel.
        /// </summary>
        [Range(1, 512)] [SerializeField] private int _raysPerPixelCount = 4;
        [SerializeField] private RayMarcherQuality.RayMarchingQuality _quality = RayMarcherQuality.RayMarchingQuality.Medium;
        [Range(0, 1)] [SerializeField] private float _rayBias = 0.05f;
        /// <summary>
        /// Passed to RayMarcher.Trace on its own, not inside RayMarcherQuality like ray bias,
        /// thickness and vignetting.
        /// </summary>
        [Range(0, .2f)] [SerializeField] private float _depthBias = 0.05f;
        [SerializeField] private float _depthBufferThickness = 0.01f;
        [Range(0, .2f)] [SerializeField] private float _vignetting = 0.01f;

        /// <summary>
        /// No Range limit; sent unchanged as a shader float.
        /// </summary>
        [SerializeField] private float _maximumHitDistance = 10000.0f;

        [SerializeField] private SSGIDenoiser _denoiser = SSGIDenoiser.NRD_Reblur;

        #endregion

        #region Enums

        /// <summary>
        /// Each value is the divisor applied to width and height before tracing: Full means 1:1,
        /// and any other value turns on the upsample keyword.
        /// </summary>
        public enum SSGIResolution
        {
            Full = 1,
            Half = 2,
            Quarter = 4,
            Eighth = 8
        }
        
        /// <summary>
        /// With either NRD choice, SSGIModule bypasses itself when no NRD denoiser could be
        /// created.
        /// </summary>
        public enum SSGIDenoiser
        {
            None,
            NRD_Reblur,
            NRD_Relax
        }

        /// <summary>
        /// Each value except None turns on one shader keyword; None leaves all three fallback
        /// keywords off.
        /// </summary>
        public enum FallbackType
        {
            None,
            ReflectionProbes,
            IrradianceProbes,
            UnityAPV
        }
        
        #endregion

        #region Properties

        public bool Enabled => _enabled;

        public FallbackType Fallback => _fallback;

        public SSGIResolution Resolution => _resolution;

        public int RaysPerPixelCount => _raysPerPixelCount;

        public RayMarcherQuality.RayMarchingQuality Quality => _quality;

        public float RayBias => _rayBias;

        public float DepthBias => _depthBias;

        public float DepthBufferThickness => _depthBufferThickness;

        public float Vignetting => _vignetting;

        public float MaximumHitDistance => _maximumHitDistance;

        public SSGIDenoiser Denoiser => _denoiser;

        #endregion
    }
}
