/*
 * A ScriptableObject quality asset, made from the editor's asset menu, that exposes serialized
 * render settings through read-only properties. It holds a framegraph reference, an unsigned cap
 * on punctual lights and an anisotropic filtering mode, which defaults to Enable. It has no logic
 * of its own.
 */
namespace Drasario.Graphics
{
    using Drasario.Common.Quality;
    using UnityEngine;
    using UnityEngine.Rendering;

    [CreateAssetMenu(fileName = "DrasarioRenderPipelineQuality", menuName = "Drasario/Graphics/SRP/Quality/Drasario Render Pipeline Quality", order = 0)]
    public class DrasarioRenderPipelineQuality : Common.Quality.Quality
    {
        [SerializeField]
        private Framegraph _framegraph;

        [SerializeField]
        private uint _maximumPunctualLightCount;

        public Framegraph Framegraph     { get { return _framegraph; } }
        public uint MaximumPunctualLightCount { get { return _maximumPunctualLightCount; } }

        [SerializeField]
        private AnisotropicFiltering _anisotropicFilteringQuality = AnisotropicFiltering.Enable;

        public AnisotropicFiltering AnisotropicFilteringQuality     { get { return _anisotropicFilteringQuality; } }
    }
}
