/*
 * Switches text among a serialized list of LocalizedString options, which reach the IMultiSwitcher
 * base through ElementsCount and GetElementAtIndex. The selected element is pushed to two kinds of
 * target. Localized text components receive its identifier, and plain TextMeshPro labels receive
 * its text directly.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.CoreUI;
using System;
using TMPro;
using UnityEngine;

namespace Drasario.CoreUI
{
    [UseVisualElements]
    public class LocalizedTextMultiSwitcher : IMultiSwitcher<LocalizedString>
    {
        [SerializeField]
        private LocalizedStringElement[] _localizedStringsToSwitch = new LocalizedStringElement[0];

        [SerializeField]
        private LocalizedTextMeshPro[] _localizedTextMeshPros = null;

        [SerializeField]
        private TextMeshProUGUI[] _textMeshPros = null;

        protected override int ElementsCount()
        {
            return _localizedStringsToSwitch.Length;
        }

        protected override ISwitchableElement<LocalizedString> GetElementAtIndex( int index )
        {
            return _localizedStringsToSwitch[index];
        }

        protected override void SwitchToElement( ISwitchableElement<LocalizedString> switchableElement )
        {

            {
                // Localized components get only the identifier through SetUniqueId and resolve the
                // displayed text themselves. The two bare blocks only scope each loop's count
                // variable.
                int localizedTextMeshProsAmount = _localizedTextMeshPros.Length;

                for ( int i = 0; i < localizedTextMeshProsAmount; i++ )
                {
                    _localizedTextMeshPros[i].SetUniqueId( switchableElement.Element.Identifier );
                }
            }
            {
                int textMeshProsAmount = _textMeshPros.Length;
                for ( int i = 0; i < textMeshProsAmount; i++ )
                {
                    // Plain labels get the string's Text as it is at switch time and keep that
                    // text until the next switch.
                    _textMeshPros[i].text = switchableElement.Element.Text;
                }
            }
        }

        [UseVisualElements]
        [Serializable]
        protected class LocalizedStringElement : ISwitchableElement<LocalizedString>
        {
            [SerializeField]
            private LocalizedString _localizedString;

            public override LocalizedString Element => _localizedString;
        }
    }
}
