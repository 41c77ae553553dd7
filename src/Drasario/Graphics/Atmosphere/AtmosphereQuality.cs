/*
 * Serialized quality preset for the sky and atmosphere, created as an asset from the editor menu;
 * runtime code reads it only through read-only properties. It groups sizes, texture formats and
 * sample counts for the transmittance, multiple-scattering and sky lookup textures, a 3D aerial
 * perspective volume, sky shadows, and a nested cloud settings struct. Each field is private and
 * serialized, so values change through the inspector while code can only read them. The cloud
 * struct starts as a copy of CloudsQuality.Defaults and is stored inline in the same asset.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Drasario.Graphics.Atmosphere
{
    [CreateAssetMenu(fileName = "AtmosphereQuality", menuName = "Drasario/Graphics/SRP/Quality/AtmosphereQuality")]
    public class AtmosphereQuality : Common.Quality.Quality
    {
        /// <summary>
        /// BakedResolution and TimeSliceBaking are stored whatever mode is picked, so switching
        /// mode keeps their values.
        /// </summary>
        public enum SkyMode
        {
            Realtime,
            Baked,
        }
        [SerializeField] private SkyMode _mode;
        public SkyMode Mode => _mode;

        [SerializeField] private int _bakedResolution = 2048;
        public int BakedResolution => _bakedResolution;

        [SerializeField] private bool _timeSliceBaking = true;
        public bool TimeSliceBaking => _timeSliceBaking;

        /// <summary>
        /// 256 by 64 texels by default; RGB111110Float packs three unsigned floats into 32 bits per
        /// texel with no alpha channel, the same format the multiple-scattering and sky tables
        /// below default to.
        /// </summary>
        [SerializeField] private Vector2Int _transmittanceLUTResolution = new Vector2Int(256, 64);
        public Vector2Int TransmittanceLUTResolution => _transmittanceLUTResolution;
        [SerializeField] private RenderTextureFormat _transmittanceLUTFormat = RenderTextureFormat.RGB111110Float;
        public RenderTextureFormat TransmittanceLUTFormat => _transmittanceLUTFormat;
        [SerializeField] private int _transmittanceSampleCount = 40;
        public int TransmittanceSampleCount => _transmittanceSampleCount;

        [SerializeField] private RenderTextureFormat _multipleScatteringLUTFormat = RenderTextureFormat.RGB111110Float;
        [SerializeField] private Vector2Int _multipleScatteringLUTResolution = new Vector2Int(32, 32);
        public Vector2Int MultipleScatteringLUTResolution => _multipleScatteringLUTResolution;
        public RenderTextureFormat MultipleScatteringLUTFormat => _multipleScatteringLUTFormat;
        [SerializeField] private int _multipleScatteringSampleCount = 20;
        public int MultipleScatteringSampleCount => _multipleScatteringSampleCount;

        [SerializeField] private Vector2Int _skyLUTResolution = new Vector2Int(256, 256);
        public Vector2Int SkyLUTResolution => _skyLUTResolution;
        [SerializeField] private RenderTextureFormat _skyLUTFormat = RenderTextureFormat.RGB111110Float;
        public RenderTextureFormat SkyLUTFormat => _skyLUTFormat;
        /// <summary>
        /// The two bounds (4 and 14 by default) and the distance are independent serialized values
        /// with no attribute tying them together.
        /// </summary>
        [SerializeField] private int _skySampleCountMin = 4;
        public int SkySampleCountMin => _skySampleCountMin;
        [SerializeField] private int _skySampleCountMax = 14;
        public int SkySampleCountMax => _skySampleCountMax;
        [SerializeField] private float _skySampleCountMaxDistance = 100f;
        public float SkySampleCountMaxDistance => _skySampleCountMaxDistance;

        [SerializeField] private bool _enableAerialPerspective = true;
        public bool EnableAerialPerspective => _enableAerialPerspective;
        /// <summary>
        /// The only lookup texture here with an alpha channel, four 16-bit half floats per texel;
        /// the default 32x32x32 volume holds 32768 texels.
        /// </summary>
        [SerializeField] private RenderTextureFormat _aerialPerspectiveLUTFormat = RenderTextureFormat.ARGBHalf;
        public RenderTextureFormat AerialPerspectiveLUTFormat => _aerialPerspectiveLUTFormat;
        [SerializeField] private Vector3Int _aerialPerspectiveLUTResolution = new Vector3Int(32, 32, 32);
        public Vector3Int AerialPerspectiveLUTResolution => _aerialPerspectiveLUTResolution;
        [SerializeField] private int _aerialPerspectiveSampleCountPerSlice = 8;
        public int AerialPerspectiveSampleCountPerSlice => _aerialPerspectiveSampleCountPerSlice;
        /// <summary>
        /// Min clamps only values edited in the inspector: the start distance may be 0, while the
        /// end distance and fade length must stay at least 0.0001.
        /// </summary>
        [SerializeField][Min(0f)] private float _aerialPerspectiveStartDistance = 0.01f;
        public float AerialPerspectiveStartDistance => _aerialPerspectiveStartDistance;
        [SerializeField][Min(0.0001f)] private float _aerialPerspectiveEndDistance = 32f;
        public float AerialPerspectiveEndDistance => _aerialPerspectiveEndDistance;
        [SerializeField][Min(0.0001f)] private float _aerialPerspectiveFadeLength = 0.02f;
        public float AerialPerspectiveFadeLength => _aerialPerspectiveFadeLength;

        public enum SkyShadowQuality
        {
            Low,
            High,
        }
        /// <summary>
        /// Members carry explicit values 1, 2 and 4, and Unity serializes enums by their integer
        /// value, so stored assets keep their meaning if members are reordered; Quarter is stored
        /// as 4.
        /// </summary>
        public enum SkyShadowsResolution
        {
            Full = 1,
            Half = 2,
            Quarter = 4,
        }

        [SerializeField] private bool _enableShadows = true;
        public bool EnableShadows => _enableShadows;
        [SerializeField] private SkyShadowQuality _shadowsQuality = SkyShadowQuality.High;
        public SkyShadowQuality ShadowsQuality => _shadowsQuality;
        [SerializeField] private SkyShadowsResolution _shadowsResolution = SkyShadowsResolution.Quarter;
        public SkyShadowsResolution ShadowsResolution => _shadowsResolution;
        /// <summary>
        /// Range on an int field gives an inspector slider limited to 4..256; values set from code
        /// are not clamped by it.
        /// </summary>
        [SerializeField][Range(4f, 256f)] private int _shadowsSampleCount = 64;
        public int ShadowsSampleCount => _shadowsSampleCount;
        [SerializeField] private bool _upsampleShadows = true;
        public bool UpsampleShadows => _upsampleShadows;

        /// <summary>
        /// CloudsQuality is a struct, so this initializer copies Defaults by value into each new
        /// asset; data already serialized in the asset replaces it on load.
        /// </summary>
        [SerializeField] private CloudsQuality _cloudsQuality = CloudsQuality.Defaults;
        public CloudsQuality CloudsQuality => _cloudsQuality;
    }

    /// <summary>
    /// Serializable lets Unity store its public fields inline inside the owning AtmosphereQuality
    /// asset rather than as a separate object.
    /// </summary>
    [System.Serializable]
    public struct CloudsQuality
    {
        public enum CloudsResolution
        {
            Full = 1,
            Half = 2,
            Quarter = 4,
        }

        public bool enabled;
        public CloudsResolution resolution;
        [Range(4, 128)] public int cloudSampleCount;
        [Range(4, 128)] public int lightSampleCount;

        public bool enableReconstruction;
        public bool enableTemporalFilter;
        [Range(0f, 1f)] public float temporalSpeed;
        [Range(0f, 1f)] public float temporalNoise;

        public bool enableShadows;
        public float shadowsDistance;
        public float shadowsDepthOffset;
        /// <summary>
        /// A plain int, 2048 by default, unlike the enum-based resolution field above, so any texel
        /// size can be stored.
        /// </summary>
        public int shadowsResolution;
        [Range(4, 128)] public int shadowsSampleCount;

        /// <summary>
        /// Every value stays inside the Range attributes above, e.g. 64 cloud and 16 light samples
        /// within 4..128; being a struct, each read yields a copy, so editing one asset's clouds
        /// leaves this preset unchanged.
        /// </summary>
        public static CloudsQuality Defaults = new CloudsQuality()
        {
            enabled = true,
            resolution = CloudsResolution.Half,
            cloudSampleCount = 64,
            lightSampleCount = 16,

            enableReconstruction = true,
            enableTemporalFilter = true,
            temporalSpeed = 0.15f,
            temporalNoise = 0.5f,

            enableShadows = true,
            shadowsDistance = 32f,
            shadowsDepthOffset = 0.02f,
            shadowsResolution = 2048,
            shadowsSampleCount = 32,
        };
    }
}
