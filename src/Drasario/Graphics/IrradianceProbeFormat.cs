using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Texture format of an encoded irradiance probe texture and the byte layout its uncompressed
    /// texels are written in.
    /// </summary>
    public struct IrradianceProbeFormat
    {
        public TextureFormat    texture;
        public ByteEncodeFormat bytes;

        public IrradianceProbeFormat(TextureFormat texture, ByteEncodeFormat bytes)
        {
            this.texture = texture;
            this.bytes   = bytes;
        }
    }
}
