// Stand-in for the Unity engine (UnityEngine.HDROutputSettings, RenderingLayerMask, GraphicsStateCollection,
// ColorGamut): not the engine; the display is not HDR capable, so HDR mode requests change nothing; rendering layer
// names map to stable bit indices.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum ColorGamut { sRGB = 0, Rec709 = 1, Rec2020 = 2, DisplayP3 = 3, HDR10 = 4, DolbyHDR = 5 }
    [Flags] public enum HDRDisplaySupportFlags { None = 0, Supported = 1, RuntimeSwitchable = 2 }

    public class HDROutputSettings
    {
        public static HDROutputSettings[] displays { get; } = { new HDROutputSettings() };
        public static HDROutputSettings main => displays[0];
        public bool active => false;
        public bool available => false;
        public bool automaticHDRTonemapping { get; set; }
        public ColorGamut displayColorGamut => ColorGamut.sRGB;
        public RenderTextureFormat format => RenderTextureFormat.ARGB32;
        public GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_UNorm;
        public int maxFullFrameToneMapLuminance => 0;
        public int maxToneMapLuminance => 0;
        public void RequestHDRModeChange(bool enabled) { }
    }

    [Serializable]
    public struct RenderingLayerMask
    {
        static readonly List<string> s_Names = new List<string> { "Default" };
        [SerializeField] uint m_Bits;
        public uint value { get => m_Bits; set => m_Bits = value; }
        public static RenderingLayerMask defaultRenderingLayerMask => new RenderingLayerMask { m_Bits = 1 };
        /// <summary>
        /// A name not seen before is added at the next free index here until 32 names are held, and
        /// only then gives -1; Unity gives -1 for any name not defined among the project's
        /// rendering layers.
        /// </summary>
        public static int NameToRenderingLayer(string layerName)
        {
            lock (s_Names)
            {
                int i = s_Names.IndexOf(layerName);
                if (i >= 0) return i;
                if (s_Names.Count >= 32) return -1;
                s_Names.Add(layerName);
                return s_Names.Count - 1;
            }
        }
        public static implicit operator uint(RenderingLayerMask mask) => mask.m_Bits;
        public static implicit operator RenderingLayerMask(uint intVal) => new RenderingLayerMask { m_Bits = intVal };
        public static implicit operator int(RenderingLayerMask mask) => unchecked((int)mask.m_Bits);
        public static implicit operator RenderingLayerMask(int intVal) => new RenderingLayerMask { m_Bits = unchecked((uint)intVal) };
    }
}

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>A collection of pipeline states to warm up; it holds none, so every warm-up completes at once.</summary>
    public sealed class GraphicsStateCollection : Object
    {
        public int totalGraphicsStateCount => 0;
        public int variantCount => 0;
        public int completedWarmupCount { get; private set; }
        public Unity.Jobs.JobHandle WarmUp(Unity.Jobs.JobHandle dependency = default) => default;
        public Unity.Jobs.JobHandle WarmUpProgressively(int count, Unity.Jobs.JobHandle dependency = default)
        {
            completedWarmupCount = Math.Min(totalGraphicsStateCount, completedWarmupCount + Math.Max(0, count));
            return default;
        }
    }
}
