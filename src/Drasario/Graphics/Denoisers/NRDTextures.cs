using System;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Denoisers
{
    /// <summary>
    /// A render texture paired with its native pointer, which is cached for the plugin. ptr is set
    /// only after a successful Create.
    /// </summary>
    public struct NRDTexture
    {
        public RenderTexture rt;
        public IntPtr ptr;

        public bool Create()
        {
            if (rt.Create())
            {
                // The native pointer is read only after the GPU resource exists.
                ptr = rt.GetNativeTexturePtr();
                return true;
            }

            return false;
        }

        public void Destroy()
        {
            GraphicsHelper.DisposeRenderTexture(ref rt);
            ptr = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The shared input and output set used by all denoiser slots, all at one size.
    /// </summary>
    public struct NRDTextures
    {
        public NRDTexture radianceDiffHitDistInputRT;
        public NRDTexture radianceSpecHitDistInputRT;
        public NRDTexture radianceDiffHitDistOutputRT;
        public NRDTexture radianceSpecHitDistOutputRT;
        public NRDTexture motionVectorRT;
        public NRDTexture viewDepthRT;
        public NRDTexture normalRoughnessRT;

        /// <summary>
        /// Every texture is attempted even after one fails, so that Destroy below sees a fully
        /// assigned set. If any fails, the whole set is destroyed, so callers never get a partial
        /// set.
        /// </summary>
        public static bool Create(ref NRDTextures textures, int width, int height)
        {
            bool valid = true;
            NRDTexture obj;

            // Input.
            obj = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf),
            };
            obj.rt.hideFlags = HideFlags.HideAndDontSave;
            obj.rt.name = "NRD Radiance Diff HitDist Input";
            // The plugin writes to these from compute, so random write must be set before Create.
            obj.rt.enableRandomWrite = true;
            valid &= obj.Create();
            textures.radianceDiffHitDistInputRT = obj;

            obj = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf),
            };
            obj.rt.hideFlags = HideFlags.HideAndDontSave;
            obj.rt.name = "NRD Radiance Spec HitDist Input";
            obj.rt.enableRandomWrite = true;
            valid &= obj.Create();
            textures.radianceSpecHitDistInputRT = obj;

            // Output.
            obj = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf),
            };
            obj.rt.hideFlags = HideFlags.HideAndDontSave;
            obj.rt.name = "NRD Radiance Diff Output";
            obj.rt.enableRandomWrite = true;
            valid &= obj.Create();
            textures.radianceDiffHitDistOutputRT = obj;

            obj = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf),
            };
            obj.rt.hideFlags = HideFlags.HideAndDontSave;
            obj.rt.name = "NRD Radiance Spec Output";
            obj.rt.enableRandomWrite = true;
            valid &= obj.Create();
            textures.radianceSpecHitDistOutputRT = obj;

            // Required inputs.
            obj = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf),
            };
            obj.rt.hideFlags = HideFlags.HideAndDontSave;
            obj.rt.name = "NRD Motion Vector Input";
            obj.rt.enableRandomWrite = true;
            valid &= obj.Create();
            textures.motionVectorRT = obj;

            obj = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.RFloat),
            };
            obj.rt.hideFlags = HideFlags.HideAndDontSave;
            obj.rt.name = "NRD View Depth Input";
            obj.rt.enableRandomWrite = true;
            valid &= obj.Create();
            textures.viewDepthRT = obj;

            obj = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB2101010),
            };
            obj.rt.hideFlags = HideFlags.HideAndDontSave;
            obj.rt.name = "NRD Normal Roughness Input";
            obj.rt.enableRandomWrite = true;
            valid &= obj.Create();
            textures.normalRoughnessRT = obj;

            if (!valid)
            {
                Destroy(ref textures);
                IDrasarioLogger.LogError<GraphicsLogTag>("NRDDenoiser", "Failed to create textures", null);
            }

            return valid;
        }

        /// <summary>
        /// Tolerates a default or already-destroyed set, because Update and Dispose call it without
        /// checking.
        /// </summary>
        public static void Destroy(ref NRDTextures textures)
        {
            textures.motionVectorRT.Destroy();
            textures.normalRoughnessRT.Destroy();
            textures.radianceDiffHitDistInputRT.Destroy();
            textures.radianceSpecHitDistInputRT.Destroy();
            textures.radianceDiffHitDistOutputRT.Destroy();
            textures.radianceSpecHitDistOutputRT.Destroy();
            textures.viewDepthRT.Destroy();
        }
    }
}
