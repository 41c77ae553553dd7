/*
 * Holds the GPU render targets that the Streamline plugin reads and writes, together with their
 * native handles. StreamlineTexture pairs a RenderTexture with the native pointer obtained once it
 * is allocated. StreamlineTextures groups five core targets and four optional Ray Reconstruction
 * targets at one width and height, and creates or releases them together. StreamlinePlugin keeps
 * one such set, sized to the largest viewport, and copies the pointers into each viewport before
 * execution.
 */
using Drasario.Common;

namespace Drasario.Graphics.Streamline
{
    /// <summary>
    /// ptr is set only after a successful allocation and reset to zero by Destroy, so a zero value
    /// means no native texture is available.
    /// </summary>
    public struct StreamlineTexture
    {
        public UnityEngine.RenderTexture rt;
        public nint ptr;

        /// <summary>
        /// Allocates the GPU resource and caches its native pointer; on failure ptr is left
        /// unchanged and false is returned.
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
        /// Releases the texture through the shared helper, which takes rt by reference, then clears
        /// the cached pointer.
        /// </summary>
        public void Destroy()
        {
            GraphicsHelper.DisposeRenderTexture(ref rt);
            ptr = System.IntPtr.Zero;
        }
    }

    /// <summary>
    /// Every member is a colour target with no depth buffer and with random write enabled; the four
    /// denoiser members are filled only when Create is asked for Ray Reconstruction.
    /// </summary>
    public struct StreamlineTextures
    {
        public StreamlineTexture colorIn;
        public StreamlineTexture colorOut;
        public StreamlineTexture depth;
        public StreamlineTexture mvec;
        public StreamlineTexture reactiveMask;

        // Ray Reconstruction Denoiser
        public StreamlineTexture albedo;
        public StreamlineTexture specularAlbedo;
        public StreamlineTexture normalRoughness;
        public StreamlineTexture specularHitDistance;

        /// <summary>
        /// Creates every requested texture even after one fails, because success is combined with
        /// &amp;= instead of returning early. If any creation failed, the whole set is destroyed
        /// and an error is logged. Formats are half-float RGBA for colour in and out, 32-bit float
        /// depth, two-channel half-float motion vectors and a one-channel half-float reactive mask.
        /// </summary>
        public static bool Create(
            ref StreamlineTextures textures,
            int width,
            int height,
            bool useRayReconstruction)
        {
            bool success = true;

            // Color In
            StreamlineTexture tex = new StreamlineTexture
            {
                rt = new UnityEngine.RenderTexture(
                    width,
                    height,
                    0,
                    UnityEngine.RenderTextureFormat.ARGBHalf)
                {
                    hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                    name = "colorIn",
                    enableRandomWrite = true
                }
            };

            success &= tex.Create();
            textures.colorIn = tex;

            // Color Out
            tex = new StreamlineTexture
            {
                rt = new UnityEngine.RenderTexture(
                    width,
                    height,
                    0,
                    UnityEngine.RenderTextureFormat.ARGBHalf)
                {
                    hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                    name = "colorOut",
                    enableRandomWrite = true
                }
            };

            success &= tex.Create();
            textures.colorOut = tex;

            // Depth
            tex = new StreamlineTexture
            {
                rt = new UnityEngine.RenderTexture(
                    width,
                    height,
                    0,
                    UnityEngine.RenderTextureFormat.RFloat)
                {
                    hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                    name = "depth",
                    enableRandomWrite = true
                }
            };

            success &= tex.Create();
            textures.depth = tex;

            // Motion Vectors
            tex = new StreamlineTexture
            {
                rt = new UnityEngine.RenderTexture(
                    width,
                    height,
                    0,
                    UnityEngine.RenderTextureFormat.RGHalf)
                {
                    hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                    name = "mvec",
                    enableRandomWrite = true
                }
            };

            success &= tex.Create();
            textures.mvec = tex;

            // Reactive Mask
            tex = new StreamlineTexture
            {
                rt = new UnityEngine.RenderTexture(
                    width,
                    height,
                    0,
                    UnityEngine.RenderTextureFormat.RHalf)
                {
                    hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                    name = "reactive",
                    enableRandomWrite = true
                }
            };

            success &= tex.Create();
            textures.reactiveMask = tex;

            // The denoiser inputs are 8-bit RGBA albedo and specular albedo, half-float RGBA
            // normal and roughness, and a one-channel half-float hit distance.
            if (useRayReconstruction)
            {
                // Albedo
                tex = new StreamlineTexture
                {
                    rt = new UnityEngine.RenderTexture(
                            width,
                            height,
                            0,
                            UnityEngine.RenderTextureFormat.ARGB32)
                    {
                        hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                        name = "albedo",
                        enableRandomWrite = true
                    }
                };

                success &= tex.Create();
                textures.albedo = tex;

                // Specular Albedo
                tex = new StreamlineTexture
                {
                    rt = new UnityEngine.RenderTexture(
                            width,
                            height,
                            0,
                            UnityEngine.RenderTextureFormat.ARGB32)
                    {
                        hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                        name = "specularAlbedo",
                        enableRandomWrite = true
                    }
                };

                success &= tex.Create();
                textures.specularAlbedo = tex;

                // Normal Roughness
                tex = new StreamlineTexture
                {
                    rt = new UnityEngine.RenderTexture(
                            width,
                            height,
                            0,
                            UnityEngine.RenderTextureFormat.ARGBHalf)
                    {
                        hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                        name = "normalRoughness",
                        enableRandomWrite = true
                    }
                };

                success &= tex.Create();
                textures.normalRoughness = tex;

                // Specular Hit Distance
                tex = new StreamlineTexture
                {
                    rt = new UnityEngine.RenderTexture(
                            width,
                            height,
                            0,
                            UnityEngine.RenderTextureFormat.RHalf)
                    {
                        hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                        name = "specularHitDistance",
                        enableRandomWrite = true
                    }
                };

                success &= tex.Create();
                textures.specularHitDistance = tex;
            }

            // Members created before a failure are released here as well.
            if (!success)
            {
                Destroy(ref textures);
                IDrasarioLogger.LogError<GraphicsLogTag>("Streamline", "Failed to create textures");
            }
            return success;
        }

        /// <summary>
        /// Destroys all nine members, including the denoiser ones whether or not they were created,
        /// so one call covers both set sizes; StreamlinePlugin calls it before each rebuild and
        /// from Dispose.
        /// </summary>
        public static void Destroy(ref StreamlineTextures textures)
        {
            textures.colorIn.Destroy();
            textures.colorOut.Destroy();
            textures.depth.Destroy();
            textures.mvec.Destroy();
            textures.reactiveMask.Destroy();

            // RR
            textures.albedo.Destroy();
            textures.specularAlbedo.Destroy();
            textures.normalRoughness.Destroy();
            textures.specularHitDistance.Destroy();
        }
    }
}
