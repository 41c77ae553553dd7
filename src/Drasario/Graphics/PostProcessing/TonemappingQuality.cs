/*
 * Quality asset that selects whether tonemapping uses the Realtime mode or the PrecomputedLUT
 * mode, defaulting to Realtime.
 */
using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(TonemappingQuality), menuName = "Drasario/Graphics/SRP/PostProcessQuality/" + nameof(TonemappingQuality))]
    public class TonemappingQuality : PostProcessQuality
    {
        public enum GenerationMode
        {
            Realtime,
            PrecomputedLUT
        }

        public GenerationMode Mode => _mode;

        [SerializeField]
        private GenerationMode _mode = GenerationMode.Realtime;
    }
}
