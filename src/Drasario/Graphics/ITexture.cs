using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Abstract base for textures handed to rasterization.
    /// </summary>
    public abstract class ITexture
    {
        /// <summary>Get the texture that is used for rasterization</summary>
        public abstract Texture GetTexture();

        /// <summary>Releases the resources. Note that a texture can be released multiple times but is not ref-counted.</summary>
        public abstract void Release();
    }
}
