/*
 * Holds serialized vehicle paint data, which the paint shader applier reads through getter-only
 * properties. The data covers a base color, a metallic flag, roughness, and optional clear coat,
 * metallic flakes and tattoo modules. Every value sits in a private serialized field with no
 * setter in code. A null module reads as switched off in the applier.
 */
using System;
using Drasario.Common;
using Drasario.Core.Catalogs;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Racing.Catalogs
{
    /// <summary>
    /// The applier uses only this type; any other first settings entry leaves materials unchanged.
    /// </summary>
    public class GCU3VehiclePaintSettings : IPaintSettings
    {
        public Color BaseColor => _baseColor;
        /// <summary>
        /// The stored bool is exposed as a shader float: 1 when metallic, 0 otherwise.
        /// </summary>
        public float Metallic => _metallic ? 1f : 0f;
        public float Roughness => _roughness;
        
        /// <summary>
        /// These may return null when a module is absent, so callers must check before reading
        /// them.
        /// </summary>
        public GCU3VehicleClearCoatSettings ClearCoatSettings => _clearCoatSettings;
        public GCU3VehicleMetallicFlakesSettings MetallicFlakesSettings => _metallicFlakesSettings;
        public GCU3VehicleTattooSettings TattooSettings => _tattooSettings;

        [DtdSerializeField]
        private Color _baseColor = Color.white;

        [DtdSerializeField]
        private bool _metallic;

        /// <summary>
        /// The minimum of 0.01 keeps roughness above zero in the inspector.
        /// </summary>
        [DtdSerializeField, Range(0.01f, 1f)]
        private float _roughness = 0.5f;

        [DtdSerializeField]
        [OptionalModule(true, false, "Clear Coat")]
        private GCU3VehicleClearCoatSettings _clearCoatSettings;

        [DtdSerializeField]
        [OptionalModule(true, false, "Metallic Flakes")]
        private GCU3VehicleMetallicFlakesSettings _metallicFlakesSettings;
        
        [DtdSerializeField]
        [OptionalModule(true, false, "Tattoo")]
        private GCU3VehicleTattooSettings _tattooSettings;
    }
    
    public class GCU3VehicleClearCoatSettings
    {
        public float ClearCoat => _clearCoat;
        public float NormalMapIntensity => _clearCoatNormalMapIntensity;

        /// <summary>
        /// With the default of 1 an enabled clear coat takes effect; at 0 the applier treats it as
        /// absent.
        /// </summary>
        [DtdSerializeField, Range(0f, 1f)]
        private float _clearCoat = 1f;
        
        /// <summary>
        /// Written to the material only when the clear coat value is above 0.
        /// </summary>
        [DtdSerializeField, Range(0f, 1f)]
        private float _clearCoatNormalMapIntensity = 1f;
    }
    
    public class GCU3VehicleMetallicFlakesSettings
    {
        public Color FlakesColor => _flakesColor;

        public float FlakesDensity => _flakesDensity;
        public float FlakesRoughness => _flakesRoughness;
        
        [DtdSerializeField]
        private Color _flakesColor = Color.white;

        /// <summary>
        /// The default density of 0 leaves flakes off until a density above 0 is set.
        /// </summary>
        [DtdSerializeField, Range(0f, 1f)]
        private float _flakesDensity = 0;

        /// <summary>
        /// Like the flake color, this is sent to the shader only when density is above 0.
        /// </summary>
        [DtdSerializeField, Range(0f, 1f)]
        private float _flakesRoughness = 0.45f;
    }
    
    public class GCU3VehicleTattooSettings
    {
        public AddressableReference TattooTexReference => _tattooTexReference;
        public bool TattooMetallic => _tattooMetallic;
        public float TattooRoughness => _tattooRoughness;

        /// <summary>
        /// The applier loads this asynchronously whenever the tattoo module exists, even at this
        /// default.
        /// </summary>
        [DtdSerializeField]
        private AddressableReference _tattooTexReference = AddressableReference.Default;

        [DtdSerializeField]
        private bool _tattooMetallic;
        
        /// <summary>
        /// Unlike the paint roughness, this allows 0.
        /// </summary>
        [DtdSerializeField, Range(0f, 1f)]
        private float _tattooRoughness = 0.5f;
    }

    /// <summary>
    /// The paint applier's cast yields null for this type, so passing it there changes no material.
    /// </summary>
    public class GCU3VehicleStandardSettings : IPaintSettings
    {
        public Color Color => _color;
            
        [DtdSerializeField]
        private Color _color = Color.white;
    }
}
