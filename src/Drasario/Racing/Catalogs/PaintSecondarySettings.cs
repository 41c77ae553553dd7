/*
 * Base for secondary paint: holds one serialized default colour, green unless set, and writes it
 * to _defaultColor when the shader has that property. Subclasses choose the paintable material
 * name fragments.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public abstract class PaintSecondarySettings : IPaintSettings, ILegacyPaintSettings
    {
        [DtdSerializeField]
        private Color _defaultColor = Color.green;
        
        public abstract string[] GetPaintableMaterialNames();
        
        public Color DefaultColor => _defaultColor;

        public virtual void ApplySettings(ref Material material)
        {
            if (material.HasProperty("_defaultColor"))
            {
                material.SetColor("_defaultColor", DefaultColor);
            }
        }
    }
}
