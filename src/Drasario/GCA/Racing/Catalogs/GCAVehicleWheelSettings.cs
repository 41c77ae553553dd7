/*
 * Serialized paint settings for a vehicle wheel with two paint slots, A and B. Each slot has a
 * color defaulting to white, a metallic switch and a roughness limited to 0.01–1 with default 0.5.
 * GCAShaderApplier_VehicleWheel copies them into the _PaintA and _PaintB material properties.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCA.Racing.Catalogs
{
    /// <summary>
    /// GCA Specific
    /// </summary>
    public class GCAVehicleWheelSettings : Drasario.Racing.Catalogs.IPaintSettings
    {
        [DtdSerializeField]
        private Color _paintAColor = Color.white;
        [DtdSerializeField]
        private bool _paintAMetallic;
        [DtdSerializeField, Range(0.01f, 1f)]
        private float _paintARoughness = 0.5f;
        
        public Color PaintAColor => _paintAColor;
        /// <summary>
        /// Metallic switches are read out as 1 or 0, which are the values passed to the
        /// _PaintAMetallic and _PaintBMetallic floats.
        /// </summary>
        public float PaintAMetallic => _paintAMetallic ? 1 : 0;
        public float PaintARoughness => _paintARoughness;
        
        [DtdSerializeField]
        private Color _paintBColor = Color.white;
        [DtdSerializeField]
        private bool _paintBMetallic;
        [DtdSerializeField, Range(0.01f, 1f)]
        private float _paintBRoughness = 0.5f;
        
        public Color PaintBColor => _paintBColor;
        public float PaintBMetallic => _paintBMetallic ? 1 : 0;
        public float PaintBRoughness => _paintBRoughness;
    }
}
