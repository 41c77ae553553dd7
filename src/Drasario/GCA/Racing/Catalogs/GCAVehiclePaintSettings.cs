/*
 * Serialized paint description for a vehicle body. It holds a base color defaulting to white, a
 * metallic switch, a roughness limited to 0.01–1 with default 0.5, and two optional modules, clear
 * coat and tattoo.
 */
using Drasario.Serialization;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCA.Racing.Catalogs
{
    /// <summary>
    /// GCA Specific
    /// </summary>
    public class GCAVehiclePaintSettings : Drasario.Racing.Catalogs.IPaintSettings
    {
        //Base
        [DtdSerializeField]
        private Color _baseColor = Color.white;
        [DtdSerializeField]
        private bool _metallic;
        [DtdSerializeField, Range(0.01f, 1f)]
        private float _roughness = 0.5f;
        
        public Color BaseColor => _baseColor;
        /// <summary>
        /// The metallic switch is read out as a float, 1 or 0, so it can be used where a numeric
        /// metallic value is expected.
        /// </summary>
        public float Metallic => _metallic ? 1 : 0;
        public float Roughness => _roughness;
        
        //ClearCoat
        [DtdSerializeField, OptionalModule(true, false, label: "Clear Coat")]
        private GCAVehicleClearCoatSettings _clearCoatSettings;
        
        public GCAVehicleClearCoatSettings ClearCoatSettings => _clearCoatSettings;

        //Tattoo
        [DtdSerializeField, OptionalModule(true, false, label: "Tattoo")]
        private GCAVehicleTattooSettings _tattooSettings;

        /// <summary>
        /// When this is null, GCAVehicleTattooSettings.ApplySettings clears the tattoo texture from
        /// the material and turns its keyword off.
        /// </summary>
        public GCAVehicleTattooSettings TattooSettings => _tattooSettings;
        
    }
}
