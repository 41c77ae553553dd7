/*
 * Supplies the TextMeshProUGUI and Color pieces for the generic replacer. The serialized color is
 * the value to apply and the serialized text array is the target set. The getter and setter read
 * or assign a text's color and let null entries through.
 */
using Drasario.Core;
using TMPro;
using UnityEngine;

namespace Drasario.CoreUI
{
    /// <inheritdoc cref="IGenericReplacer{T1, T2}" />
    public class TextMeshProColorReplacer : IGenericReplacer<TextMeshProUGUI, Color>
    {
        /// <summary>
        /// Defaults to white when nothing is set in the inspector.
        /// </summary>
        [SerializeField]
        private Color _color = Color.white;

        [SerializeField]
        private TextMeshProUGUI[] _textsArray;


        #region IGenericReplacer implementation

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.Replaceable" />
        protected override Color Replaceable => _color;

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.MonoBehaviourArray" />
        protected override TextMeshProUGUI[] MonoBehaviourArray => _textsArray;

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.GetCurrentReplaceable" />
        protected override Color GetCurrentReplaceable(TextMeshProUGUI textMeshPro)
        {
            if (textMeshPro == null)
            {
                // Color is a struct and cannot be null, so a null text yields new Color(), which
                // is transparent black with every channel at 0.
                return new Color();
            }

            return textMeshPro.color;
        }

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.TrySetReplaceable" />
        protected override bool TrySetReplaceable(TextMeshProUGUI textMeshPro, Color color)
        {
            // Returns false for a null text so the caller knows its color was not changed.
            if (textMeshPro == null)
            {
                return false;
            }

            // Sets the text's base color, then reports success.
            textMeshPro.color = color;
            return true;
        }

        #endregion
    }
}
