using UnityEngine;

namespace Drasario.Graphics.Quality
{
    [CreateAssetMenu(fileName = "LODBiasQuality", menuName = "Drasario/Graphics/SRP/Quality/LODBiasQuality", order = 0)]
    public class LODBiasQuality : Common.Quality.Quality
    {
        /// <summary>
        /// This asset only stores limits and biases, and the consumer applies them. The Unity
        /// values are kept apart from the drasario and shadow ones.
        /// </summary>
        [SerializeField]
        public int unityMaximumLODLevel;
        [SerializeField]
        public int drasarioMaximumLODLevel;
        [SerializeField]
        public int drasarioShadowMaximumLODLevel;

        [SerializeField]
        public float unityLODBias = 1.0f;
        [SerializeField]
        public float drasarioLODBias = 1.0f;
        [SerializeField]
        public float drasarioShadowLODBias = 1.0f;

	}
}
