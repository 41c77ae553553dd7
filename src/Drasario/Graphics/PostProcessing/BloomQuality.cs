/*
 * Quality asset that exposes one serialized high-quality flag, read-only through HighQuality.
 */
using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(BloomQuality), menuName = "Drasario/Graphics/SRP/PostProcessQuality/" + nameof(BloomQuality))]
    public class BloomQuality : PostProcessQuality
    {
        public bool HighQuality => _highQuality;

        [SerializeField]
        private bool _highQuality;
    }
}
