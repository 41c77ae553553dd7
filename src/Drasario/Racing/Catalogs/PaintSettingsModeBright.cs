/*
 * Bright paint mode: enables the bright keyword and disables the others, adding nothing to the
 * base behaviour.
 */
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class PaintSettingsModeBright : IPaintSettingsMode
    {
        public override PaintMode GetMode()
        {
            return PaintMode.Bright;
        }

        public override void ApplySettings(ref Material material)
        {
            base.ApplySettings(ref material);
        }
    }
}
