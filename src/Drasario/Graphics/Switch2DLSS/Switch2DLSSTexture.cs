/*
 * Pairs a render texture with its native texture pointer, fetching the pointer only after Create
 * succeeds and zeroing it on Destroy so the two stay in step.
 */
using UnityEngine;

namespace Drasario.Graphics.Switch2DLSS
{
    public struct Switch2DLSSTexture
    {
        public RenderTexture rt;
        public System.IntPtr ptr;

        public bool Create()
        {
            var isCreated = rt.Create();

            if (isCreated)
            {
                ptr = rt.GetNativeTexturePtr();
            }

            return isCreated;
        }

        public void Destroy()
        {
            GraphicsHelper.DisposeRenderTexture(ref rt);
            ptr = System.IntPtr.Zero;
        }
    }
}
