/*
 * A labelled text readout that formats strings, numbers, booleans and vectors for the debug
 * panels.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Vehicle
{
    public class DynamicsDebugUIValues : MonoBehaviour
    {
        [SerializeField]
        Text _title = default;

        [SerializeField]
        Text _valueText = default;

        internal void SetTitle(string text)
        {
            _title.text = text;
        }

        public void SetValue(string text)
        {
            _valueText.text = text;
        }

        /// <summary>
        /// Exactly float.MaxValue is shown as "+ Inf". Other values get two decimals in the current
        /// culture's format, so 3.14159 reads 3.14.
        /// </summary>
        public void SetValue(float value)
        {
            if (value == float.MaxValue)
            {
                _valueText.text = "+ Inf";
                return;
            }
            _valueText.text = value.ToString("F2");
        }

        public void SetValue(bool value)
        {
            _valueText.text = value.ToString();
        }

        /// <summary>
        /// Each component is scaled before formatting: (1, 2, 3) with scale 3.6 gives "x3.60 y7.20
        /// z10.80".
        /// </summary>
        public void SetValue(Vector3 value, float scale = 1f)
        {
            string text = "";
            text += "x" + (value.x * scale).ToString("F2");
            text += " y" + (value.y * scale).ToString("F2");
            text += " z" + (value.z * scale).ToString("F2");
            _valueText.text = text;
        }
    }
}
