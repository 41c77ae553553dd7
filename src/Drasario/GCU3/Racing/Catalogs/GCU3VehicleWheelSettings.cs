/*
 * Holds two serialized paint layers, A and B, for a wheel, each with a color, a metallic flag and
 * a roughness, and exposes them through the IPaintSettings getters.
 */
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Racing.Catalogs
{
    public class GCU3VehicleWheelSettings: IPaintSettings
    {
        [DtdSerializeField] 
        private Color _paintAColor = Color.white;
        public Color PaintAColor => _paintAColor;

        [DtdSerializeField]
        private bool _paintAMetallic;
        /// <summary>
        /// The metallic flag is stored as a bool but read as a float: true gives 1 and false gives
        /// 0.
        /// </summary>
        public float PaintAMetallic
        {
            get
            {
                return _paintAMetallic ? 1 : 0;
            }
        }
        
        [DtdSerializeField]
        [Range(.01f, 1f)]
        private float _paintARoughness = 0.5f;
        public float PaintARoughness
        {
            get
            {
                return _paintARoughness;
            }
        }

        [DtdSerializeField]
        private Color _paintBColor = Color.white;
        public Color PaintBColor => _paintBColor;

        [DtdSerializeField]
        private bool _paintBMetallic;
        /// <summary>
        /// Same bool-to-float rule as layer A: true gives 1 and false gives 0.
        /// </summary>
        public float PaintBMetallic
        {
            get
            {
                return _paintBMetallic ? 1 : 0;
            }
        }
        
        [DtdSerializeField]
        [Range(.01f, 1f)]
        private float _paintBRoughness = 0.5f;
        public float PaintBRoughness
        {
            get
            {
                return _paintBRoughness;
            }
        }
    }
}
