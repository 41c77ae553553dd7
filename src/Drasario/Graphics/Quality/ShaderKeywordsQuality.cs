/*
 * A quality asset that only stores a list of shader keyword names for other code to apply.
 */
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.Quality
{
    [CreateAssetMenu(fileName = "ShaderKeywordsQuality", menuName = "Drasario/Graphics/SRP/Quality/Shader Keywords Quality", order = 0)]
    public class ShaderKeywordsQuality : Common.Quality.Quality
    {
        [SerializeField]
        public string[] keywords;
    }
}
