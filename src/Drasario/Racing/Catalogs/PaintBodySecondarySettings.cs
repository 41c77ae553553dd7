/*
 * Secondary paint settings for the same name fragments as the primary body settings. They add a
 * serialized ramp lower bound, 1 unless set, which is written after the base default colour.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class PaintBodySecondarySettings : PaintSecondarySettings
    {
        private static readonly string[] PAINTABLE_MATERIAL_NAMES = new[] { "Car_os_", "Car_osp_", "Car_osl_" };
        
        public float DefaultRampMinBound => _defaultRampMinBound;
    
        [DtdSerializeField]
        private float _defaultRampMinBound = 1f;

        public override string[] GetPaintableMaterialNames()
        {
            return PAINTABLE_MATERIAL_NAMES;
        }
        public override void ApplySettings(ref Material material)
        {
            base.ApplySettings(ref material);
            // A material without this property is left untouched and raises no error.
            if (material.HasProperty("_defaultRampMinBound"))
            {
                material.SetFloat("_defaultRampMinBound", DefaultRampMinBound);
            }
        }
    }
}
