/*
 * Implements SetColor for the single-switch color base by writing the given color to each listed
 * TextMeshPro text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class TextColorSwitcher : IColorSwitcher
    {
        [SerializeField]
        private TextMeshProUGUI[] _textMeshs = null;

        protected override void SetColor(Color color)
        {
            // With an empty array nothing is changed. A null slot is logged and skipped without
            // stopping the loop.
            int count = _textMeshs.Length;
            for(int i = 0; i < count; i++)
            {
                TextMeshProUGUI text = _textMeshs[i];
                if(text != null)
                {
                    text.color = color;
                }
                else
                {
                    Common.Logger.LogError(GetType().ToString(), "Text null in " + name);
                }
            }
        }
    }
}
