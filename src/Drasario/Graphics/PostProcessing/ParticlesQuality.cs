/*
 * Asset holding two particle quality values, a resolution scale and a bilinear filtering flag,
 * exposed read-only and creatable from the asset menu.
 */
using UnityEngine;


namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(fileName = "ParticlesQuality", menuName = "Drasario/Graphics/SRP/Quality/ParticlesQuality", order = 0)]
    public class ParticlesQuality : PostProcessQuality
    {
        /// <summary>
        /// Range only limits edits made in the inspector to 0.01–1, so zero cannot be entered
        /// there.
        /// </summary>
        [SerializeField, Range(0.01f, 1.0f)] private float _resolutionScale = 0.5f;
        [SerializeField] private bool _useBilinearFiltering = true;

        public float ResolutionScale { get { return _resolutionScale; } }
        public bool UseBilinearFiltering { get { return _useBilinearFiltering; } }
    }
}
