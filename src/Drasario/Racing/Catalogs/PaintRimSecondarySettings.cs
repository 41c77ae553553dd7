/*
 * Secondary paint settings that target only materials whose names contain Car_ow_, with nothing
 * beyond the default colour.
 */
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class PaintRimSecondarySettings : PaintSecondarySettings
    {
        private static readonly string[] PAINTABLE_MATERIAL_NAMES = new[] { "Car_ow_" };

        public override string[] GetPaintableMaterialNames()
        {
            return PAINTABLE_MATERIAL_NAMES;
        }
    }
}
