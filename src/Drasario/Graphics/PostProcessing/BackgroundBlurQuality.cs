/*
 * Quality asset that exposes one serialized high-quality flag, read-only through HighQuality.
 */
using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(BackgroundBlurQuality), menuName = "Drasario/Graphics/SRP/PostProcessQuality/" + nameof(BackgroundBlurQuality))]
    public class BackgroundBlurQuality : PostProcessQuality
    {
        public bool HighQuality => _highQuality;

        [SerializeField]
        private bool _highQuality;
    }
}
