/*
 * Matte paint mode: enables the matte keyword through the base class, then writes a serialized
 * reflectivity, 1 unless set, to _reflectivity when the shader has that property.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class PaintSettingsModeMatte : IPaintSettingsMode
    {
        [DtdSerializeField]
        private float _reflectivity = 1f;

        public float Reflectivity => _reflectivity;

        public override PaintMode GetMode()
        {
            return PaintMode.Matte;
        }

        public override void ApplySettings(ref Material material)
        {
            base.ApplySettings(ref material);
            
            if (material.HasProperty("_reflectivity"))
            {
                material.SetFloat("_reflectivity", Reflectivity);
            }
        }
    }
}
