/*
 * Quality asset that selects the local tonemapping working resolution, one of Full, Half or
 * Quarter, and defaults to Quarter.
 */
using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(LocalTonemappingQuality), menuName = "Drasario/Graphics/SRP/PostProcessQuality/" + nameof(LocalTonemappingQuality))]
    public class LocalTonemappingQuality : PostProcessQuality
    {
        public enum LocalTonemappingResolution
        {
            Full,
            Half,
            Quarter
        };

        public LocalTonemappingResolution Resolution => _resolution;

        /// <summary>
        /// Quarter is not the first enum value, so the default is set explicitly.
        /// </summary>
        [SerializeField]
        private LocalTonemappingResolution _resolution = LocalTonemappingResolution.Quarter;
    }
}
