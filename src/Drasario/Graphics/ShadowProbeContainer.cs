/*
 * An asset holds a 3D shadow-probe texture and the matrix that goes with it. Apply publishes both
 * to global shader state as one region sized to the texture's width, height and depth. It switches
 * shadow probes off when no texture is assigned.
 */
using UnityEngine;

using Drasario.Common;

namespace Drasario.Graphics
{
	[CreateAssetMenu(fileName = "ShadowProbeContainer", menuName = "Drasario/Graphics/ShadowProbe/Shadow Probe Container", order = 0)]
	[PreferBinarySerialization]
	public class ShadowProbeContainer : ScriptableObject
    {
        [SerializeField]
        Texture3D _texture;
        [SerializeField]
        Matrix4x4 _transformation = Matrix4x4.identity;

        public Texture3D Texture => _texture;
        public Matrix4x4 Transformation => _transformation;

        public void Apply(float normalBias, float fadeLength)
        {
            if (_texture != null)
            {
                ShadowProbeShaderUtil.Enable(_texture, _transformation, 1, new Vector3Int(_texture.width, _texture.height, _texture.depth), normalBias, fadeLength);
            }
            else
            {
                ShadowProbeShaderUtil.Disable();
            }
        }
    }
}
