/*
 * Quality asset with no settings of its own; it only makes a LensFlareQuality asset creatable from
 * the menu.
 */
using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(LensFlareQuality), menuName = "Drasario/Graphics/SRP/PostProcessQuality/" + nameof(LensFlareQuality))]
    public class LensFlareQuality : PostProcessQuality
    {

    }
}
