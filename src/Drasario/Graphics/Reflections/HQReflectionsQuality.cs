/*
 * Quality asset, created from the editor's asset menu, grouping the shared reflection settings,
 * the ray-marcher settings and the ray-traced settings, each serialized with its Default preset
 * and exposed read-only; HQReflectionsModule copies all three when quality changes.
 */
using Drasario.Graphics.Tools;
using UnityEngine;

namespace Drasario.Graphics.Reflections
{
    [CreateAssetMenu(fileName = "HQReflectionsQuality", menuName = "Drasario/Graphics/SRP/Quality/HQReflectionsQuality", order = 0)]
    public class HQReflectionsQuality : Drasario.Common.Quality.Quality
    {
        [SerializeField] private ReflectionsQuality _globalQuality = ReflectionsQuality.Default;
        [SerializeField] private RayMarcherQuality _rayMarcherQuality = RayMarcherQuality.Default;
        [SerializeField] private RaytracedReflectionsQuality _raytracedQuality = RaytracedReflectionsQuality.Default;

        public ReflectionsQuality GlobalQuality => _globalQuality;
        public RayMarcherQuality RayMarcherQuality => _rayMarcherQuality;
        public RaytracedReflectionsQuality RaytracedQuality => _raytracedQuality;
    }
}
