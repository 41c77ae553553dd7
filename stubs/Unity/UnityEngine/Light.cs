// Stand-in for the Unity engine (UnityEngine.Light, LightmapSettings, RenderSettings): not the engine; lights and the
// scene's render settings hold the values set on them and light nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4, Pyramid = 5, Box = 6, Tube = 7 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    [Flags] public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum LightmapsMode { NonDirectional = 0, CombinedDirectional = 1 }
    public enum LightShape { Cone = 0, Pyramid = 1, Box = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShape shape { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public int shadowCustomResolution { get; set; } = -1;
        public bool useViewFrustumForShadowCasterCull { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1;
        public LightRenderMode renderMode { get; set; }
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public LightBakingOutput bakingOutput { get; set; }
        public Vector2 areaSize { get; set; } = Vector2.one;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
        public bool useBoundingSphereOverride { get; set; }
        public Vector4 boundingSphereOverride { get; set; }
        public bool useShadowMatrixOverride { get; set; }
        public Matrix4x4 shadowMatrixOverride { get; set; }
        public float[] layerShadowCullDistances { get; set; }
        public LightShadowCasterMode lightShadowCasterMode { get; set; }
        public void Reset() { }
        public void SetLightDirty() { }
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) { }
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) { }
        public void RemoveAllCommandBuffers() { }
    }

    public enum LightEvent { BeforeShadowMap = 0, AfterShadowMap = 1, BeforeScreenspaceMask = 2, AfterScreenspaceMask = 3, BeforeShadowMapPass = 4, AfterShadowMapPass = 5 }
    public enum LightShadowCasterMode { Default = 0, NonLightmappedOnly = 1, Everything = 2 }
    public enum MixedLightingMode { IndirectOnly = 0, Shadowmask = 2, Subtractive = 1 }
    public enum LightmapsModeLegacy { Single = 0, Dual = 1, Directional = 2 }

    public struct LightBakingOutput
    {
        public int probeOcclusionLightIndex;
        public int occlusionMaskChannel;
        public LightmapBakeType lightmapBakeType;
        public MixedLightingMode mixedLightingMode;
        public bool isBaked;
    }

    public sealed class Flare : Object { }

    public sealed class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
        public Texture2D shadowMask { get; set; }
    }

    public sealed class LightmapSettings : Object
    {
        public static LightmapData[] lightmaps { get; set; } = Array.Empty<LightmapData>();
        public static LightmapsMode lightmapsMode { get; set; } = LightmapsMode.CombinedDirectional;
        public static LightProbes lightProbes { get; set; }
    }

    public sealed class LightProbes : Object
    {
        public Vector3[] positions => Array.Empty<Vector3>();
        public SphericalHarmonicsL2[] bakedProbes { get; set; } = Array.Empty<SphericalHarmonicsL2>();
        public int count => 0;
        public int cellCount => 0;
        public static event Action lightProbesUpdated { add { } remove { } }
        public static event Action tetrahedralizationCompleted { add { } remove { } }
        public static void Tetrahedralize() { }
        public static void TetrahedralizeAsync() { }
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe) { probe = default; }
    }

    public sealed class RenderSettings : Object
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static int defaultReflectionResolution { get; set; } = 128;
        public static float reflectionIntensity { get; set; } = 1f;
        public static int reflectionBounces { get; set; } = 1;
        public static Color subtractiveShadowColor { get; set; }
        public static float haloStrength { get; set; }
        public static float flareStrength { get; set; }
        public static float flareFadeSpeed { get; set; }
    }
}
