/*
 * Builds and releases a set of five DLSS render targets, each a Switch2DLSSTexture at one shared
 * width and height. Unlike the Streamline set there are no denoiser targets, colour uses a packed
 * 11-11-10 float format and depth is stored as a half float.
 */
using Drasario.Common;

namespace Drasario.Graphics.Switch2DLSS
{
    public struct Switch2DLSSTextures
    {
        public Switch2DLSSTexture colorIn;
        public Switch2DLSSTexture colorOut;
        public Switch2DLSSTexture depth;
        public Switch2DLSSTexture mvec;
        public Switch2DLSSTexture reactiveMask;

        /// <summary>
        /// Creates all five textures even after a failure, since success is combined with &amp;=.
        /// If any creation failed, it destroys the whole set and logs an error. The return value
        /// tells the caller whether the set is usable. Each target has no depth buffer and has
        /// random write enabled.
        /// </summary>
        public static bool Create(
            ref Switch2DLSSTextures textures,
            int width,
            int height)
        {
            bool success = true;

            // Color In
            Switch2DLSSTexture tex = new Switch2DLSSTexture
            {
                rt = new UnityEngine.RenderTexture(
                    width, 
                    height, 
                    0, 
                    UnityEngine.RenderTextureFormat.RGB111110Float)
                {
                    hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                    name = "colorIn",
                    enableRandomWrite = true
                }
            };

            success &= tex.Create();
            textures.colorIn = tex;

            // Color Out
            tex = new Switch2DLSSTexture
            {
                rt = new UnityEngine.RenderTexture(
                    width, 
                    height, 
                    0, 
                    UnityEngine.RenderTextureFormat.RGB111110Float)
                {
                    hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                    name = "colorOut",
                    enableRandomWrite = true
                }
            };

            success &= tex.Create();
            textures.colorOut = tex;

            // Depth
            tex = new Switch2DLSSTexture
            {
                rt = new UnityEngine.RenderTexture(
                    width, 
                    height, 
                    0, 
                    UnityEngine.RenderTextureFormat.RHalf)
                {
                    hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                    name = "depth",
                    enableRandomWrite = true
                }
            };

            success &= tex.Create();
            textures.depth = tex;

            // Motion Vectors
            tex = new Switch2DLSSTexture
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
            tex = new Switch2DLSSTexture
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

            if (!success)
            {
                Destroy(ref textures);
                IDrasarioLogger.LogError<GraphicsLogTag>("Streamline", "Failed to create textures");
            }

            return success;
        }

        /// <summary>
        /// Releases all five members in the order they were created.
        /// </summary>
        public static void Destroy(ref Switch2DLSSTextures textures)
        {
            textures.colorIn.Destroy();
            textures.colorOut.Destroy();
            textures.depth.Destroy();
            textures.mvec.Destroy();
            textures.reactiveMask.Destroy();
        }
    }
}
