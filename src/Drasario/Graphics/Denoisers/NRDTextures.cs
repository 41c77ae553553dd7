/*
 * Holds the render textures the native denoiser reads and writes, and keeps each RenderTexture
 * next to its cached native pointer. NRDTextures.Create builds all seven at one size with random
 * write enabled. If any of them fails, Create releases the whole set and logs an error. Create
 * overwrites the fields without releasing what they held, so an existing set must be destroyed
 * first, as NRDDenoiserPlugin.Update does.
 */
using System;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Denoisers
{
    public struct NRDTexture
    {
        public RenderTexture rt;
        public IntPtr ptr;

        /// <summary>
        /// Caches the native pointer only when rt.Create succeeds. On failure, ptr is left
        /// unchanged.
        /// </summary>
        public bool Create()
        {
            if (rt.Create())
            {
                ptr = rt.GetNativeTexturePtr();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Zeroes ptr so a released texture's pointer is not passed on.
        /// </summary>
        public void Destroy()
        {
            GraphicsHelper.DisposeRenderTexture(ref rt);
            ptr = IntPtr.Zero;
        }
    }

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
        /// Each texture is created on the local copy and only then stored, so its cached ptr
        /// reaches the field. valid &amp;= keeps creating the remaining textures after a failure,
        /// and a single failure marks the whole set invalid.
        /// </summary>
        public static bool Create(ref NRDTextures textures, int width, int height)
        {
            bool valid = true;
            NRDTexture texture;

            // Input.
            texture = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf),
            };
            // HideAndDontSave keeps the texture out of the hierarchy and out of saved scenes, and
            // stops it being unloaded with a scene. enableRandomWrite has to be set before Create
            // for the texture to allow unordered writes.
            texture.rt.hideFlags = HideFlags.HideAndDontSave;
            texture.rt.name = "NRD Radiance Diff HitDist Input";
            texture.rt.enableRandomWrite = true;
            valid &= texture.Create();
            textures.radianceDiffHitDistInputRT = texture;

            texture = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf),
            };
            texture.rt.hideFlags = HideFlags.HideAndDontSave;
            texture.rt.name = "NRD Radiance Spec HitDist Input";
            texture.rt.enableRandomWrite = true;
            valid &= texture.Create();
            textures.radianceSpecHitDistInputRT = texture;

            // Output.
            texture = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf),
            };
            texture.rt.hideFlags = HideFlags.HideAndDontSave;
            texture.rt.name = "NRD Radiance Diff Output";
            texture.rt.enableRandomWrite = true;
            valid &= texture.Create();
            textures.radianceDiffHitDistOutputRT = texture;

            texture = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf),
            };
            texture.rt.hideFlags = HideFlags.HideAndDontSave;
            texture.rt.name = "NRD Radiance Spec Output";
            texture.rt.enableRandomWrite = true;
            valid &= texture.Create();
            textures.radianceSpecHitDistOutputRT = texture;

            // Required inputs.
            texture = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf),
            };
            texture.rt.hideFlags = HideFlags.HideAndDontSave;
            // Motion uses two half-float channels, where the radiance textures use four.
            texture.rt.name = "NRD Motion Vector Input";
            texture.rt.enableRandomWrite = true;
            valid &= texture.Create();
            textures.motionVectorRT = texture;

            texture = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.RFloat),
            };
            // Depth uses a single 32-bit float channel. Normal and roughness share a 10-10-10-2
            // bit format.
            texture.rt.hideFlags = HideFlags.HideAndDontSave;
            texture.rt.name = "NRD View Depth Input";
            texture.rt.enableRandomWrite = true;
            valid &= texture.Create();
            textures.viewDepthRT = texture;

            texture = new NRDTexture
            {
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB2101010),
            };
            texture.rt.hideFlags = HideFlags.HideAndDontSave;
            texture.rt.name = "NRD Normal Roughness Input";
            texture.rt.enableRandomWrite = true;
            valid &= texture.Create();
            textures.normalRoughnessRT = texture;

            // A partial set is never kept: on failure, every texture is released, including those
            // that were created.
            if (!valid)
            {
                Destroy(ref textures);
                IDrasarioLogger.LogError<GraphicsLogTag>("NRDDenoiser", "Failed to create textures", null);
            }

            return valid;
        }

        /// <summary>
        /// Releases all seven through NRDTexture.Destroy, which also zeroes each cached pointer.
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
