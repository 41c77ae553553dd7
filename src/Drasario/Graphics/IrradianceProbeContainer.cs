using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Baked irradiance probe textures of one grid, with the remap data and the grid transformation
    /// they were baked with; AdaptiveProbeLoader applies it when no big file is used.
    /// </summary>
    [CreateAssetMenu(fileName = "IrradianceProbeContainer", menuName = "Drasario/Graphics/IrradianceProbe/Irradiance Probe Container", order = 0)]
    [PreferBinarySerialization]
    public class IrradianceProbeContainer : ScriptableObject
    {
        public IrradianceProbeRemap.SHRemapData remap;
        public Matrix4x4 transformation = Matrix4x4.identity;
        public Texture3D[] textures;

        /// <summary>
        /// The probe resolution is the size of the textures (all share the first one's size), or
        /// zero when there is none.
        /// </summary>
        public Vector3Int GetTextureResolution()
        {
            if (textures == null || textures.Length == 0 || textures[0] == null)
                return Vector3Int.zero;

            return new Vector3Int(textures[0].width, textures[0].height, textures[0].depth);
        }
    }
}
