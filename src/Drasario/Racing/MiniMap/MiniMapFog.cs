/*
 * Enables a fog shader keyword and sets global fog colour and density in the update step. The
 * keyword is disabled again in the post-update step, so commands recorded after that point in the
 * buffer compile without fog. Initialize and Release do nothing, and the component keeps no
 * runtime state.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Racing.MiniMap
{
    public class MiniMapFog : IMiniMapComponent
    {
        public static class Uniforms
        {
            /// <summary>
            /// Property IDs are resolved once, when the class is first used, rather than on every
            /// update.
            /// </summary>
            public static int FogColorProperty = Shader.PropertyToID("_MapFogColor");
            public static int FogDensityProperty = Shader.PropertyToID("_MapFogDensity");
        }

        private static readonly string FOG_KEYWORD = "MINIMAP_FOG";

        [SerializeField]
        private Color _fogColor = new Color(0f, 0f, 0f, 1f);
        [SerializeField]
        private float _fogDensity = 1.5E-3f;

        public override void Initialize(MiniMapRenderer miniMap)
        {
        }

        public override void UpdateComponent(CommandBuffer buffer)
        {
            buffer.EnableShaderKeyword(FOG_KEYWORD);

            buffer.SetGlobalColor(Uniforms.FogColorProperty, _fogColor);
            buffer.SetGlobalFloat(Uniforms.FogDensityProperty, _fogDensity);
        }

        public override void PostUpdateComponent(CommandBuffer buffer)
        {
            buffer.DisableShaderKeyword(FOG_KEYWORD);
        }

        public override void Release()
        {
        }
    }
}
