/*
 * Two-state text switcher: Switch picks the serialized on or off LocalizedString, then sends its
 * identifier to every LocalizedTextMeshPro and its text to every plain TextMeshProUGUI.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using TMPro;
using UnityEngine;

namespace Drasario.CoreUI
{
    [UseVisualElements]
    public class LocalizedTextSwitcher : ISwitcher
    {
        [SerializeField]
        private LocalizedString _onString;

        [SerializeField]
        private LocalizedString _offString;

        [SerializeField]
        private LocalizedTextMeshPro[] _localizedTextMeshPros = null;

        [SerializeField]
        private TextMeshProUGUI[] _textMeshPros = null;

        public override void Switch( bool isOn )
        {
            int localizedTextMeshProsAmount = _localizedTextMeshPros.Length;
            // The string is chosen once and reused by both loops, so both kinds of target show the
            // same entry.
            LocalizedString usedLangString = isOn ? _onString : _offString;

            for ( int i = 0; i < localizedTextMeshProsAmount; i++ )
            {
                _localizedTextMeshPros[i].SetUniqueId( usedLangString.Identifier );
            }

            int textMeshProsAmount = _textMeshPros.Length;
            for ( int i = 0; i < textMeshProsAmount; i++ )
            {
                _textMeshPros[i].text = usedLangString.Text;
            }
        }
    }
}
