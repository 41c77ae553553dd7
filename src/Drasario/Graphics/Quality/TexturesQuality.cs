/*
 * A quality asset listing named texture groups, each holding a mipmap limit bias and the Unity
 * mode that says how that bias is applied.
 */
using UnityEngine;

namespace Drasario.Graphics.Quality
{
    [CreateAssetMenu(fileName = "TexturesQuality", menuName = "Drasario/Graphics/SRP/Quality/TexturesQuality", order = 0)]
    public class TexturesQuality : Common.Quality.Quality
    {
        [System.Serializable]
        public struct TextureGroupSettings
        {
            public string name;
            public UnityEngine.TextureMipmapLimitBiasMode limitBiasMode;
            public int limitBias;
        }

        [SerializeField]
        public TextureGroupSettings[] groups;
	}
}
