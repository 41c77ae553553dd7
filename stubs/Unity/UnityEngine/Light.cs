// Stand-in for the Unity engine (UnityEngine.Light, RenderSettings): not the engine; lights and the
// scene's render settings hold the values set on them and light nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Pyramid = 5, Box = 6 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0 }
    [Flags] public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum LightShape { Cone = 0, Pyramid = 1, Box = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShape shape { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public int cullingMask { get; set; } = -1;
        public int renderingLayerMask { get; set; } = 1;
        public LightRenderMode renderMode { get; set; }
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public Vector2 areaSize { get; set; } = Vector2.one;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
        /// <summary>
        /// Leaves every value as it was set, where Unity's Light.Reset reverts the light's
        /// parameters to their defaults.
        /// </summary>
        public void Reset() { }
        /// <summary>
        /// The buffer is dropped and never run, where Unity keeps it on the light and executes it
        /// at the given light event.
        /// </summary>
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) { }
    }

    public enum LightEvent { BeforeShadowMap = 0 }

    public sealed class Flare : Object { }

    public sealed class RenderSettings : Object
    {
        public static Material skybox { get; set; }
    }
}
