/*
 * Holds the serialized primary paint values and writes them onto a material: two ramp colours, a
 * reflective bound, a ramp exponent, a specular colour, a metallic factor and a paint mode.
 * Subclasses only supply the paintable material name fragments. ApplySettings writes each value
 * only when the material's shader exposes the matching property. It then hands the material to the
 * mode object, which switches keywords and adds its own values.
 */
using JetBrains.Annotations;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public abstract class PaintPrimarySettings : IPaintSettings, ILegacyPaintSettings
    {
        [DtdSerializeField]
        private Color _colorA = Color.red;

        [DtdSerializeField]
        private Color _colorB = Color.black;

        [DtdSerializeField]
        private float _reflectiveBound = 0.1f;

        [DtdSerializeField]
        private float _rampExponant = 5f;

        [DtdSerializeField]
        private Color _specularColor = Color.white;
        
        [DtdSerializeField]
        private float _isPureMetallic;
        
        /// <summary>
        /// A new instance starts in Bright mode.
        /// </summary>
        [DtdSerializeField]
        private IPaintSettingsMode _paintSettingsMode = new PaintSettingsModeBright();

        public abstract string[] GetPaintableMaterialNames();

        public Color ColorA => _colorA;
        public Color ColorB => _colorB;
        public float ReflectiveBound => _reflectiveBound;
        public float RampExponant => _rampExponant;
        public Color SpecularColor => _specularColor;
        public float IsPureMetallic => _isPureMetallic;
        public IPaintSettingsMode PaintSettingsMode => _paintSettingsMode;

        public virtual void ApplySettings(ref Material material)
        {
            // Each HasProperty guard skips a property the material's shader lacks, so one settings
            // object can be applied to materials with different shaders without errors.
            if (material.HasProperty("_rampExposant"))
            {
                material.SetFloat("_rampExposant", RampExponant);
            }
            
            if (material.HasProperty("_rampColorA"))
            {
                material.SetColor("_rampColorA", ColorA);
            }
            
            if (material.HasProperty("_rampColorB"))
            {
                material.SetColor("_rampColorB", ColorB);
            }
            
            if (material.HasProperty("_reflectiveBound"))
            {
                material.SetFloat("_reflectiveBound", ReflectiveBound);
            }
            
            if (material.HasProperty("_specularColor"))
            {
                material.SetColor("_specularColor", SpecularColor);
            }
            
            if (material.HasProperty("_isPureMetallic"))
            {
                material.SetFloat("_isPureMetallic", IsPureMetallic);
            }

            // The mode runs last, so its keywords and values are applied after the base
            // properties; a null mode would throw here.
            _paintSettingsMode.ApplySettings(ref material);
        }
    }
}
