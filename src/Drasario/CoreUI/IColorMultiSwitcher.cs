/*
 * Supplies a color-valued multi-switcher. The serialized ColorElement array is the option set,
 * exposed to the IMultiSwitcher base through ElementsCount and GetElementAtIndex. The chosen
 * element's color goes to SetColor, which concrete subclasses implement to paint their targets.
 */
using System;
using Drasario.Core;
using UnityEngine;

namespace Drasario.CoreUI
{
    public abstract class IColorMultiSwitcher : IMultiSwitcher<Color>
    {
        [SerializeField]
        private ColorElement[] _colorsToSwitch = new ColorElement[0];

        protected override int ElementsCount()
        {
            return _colorsToSwitch.Length;
        }

        protected override ISwitchableElement<Color> GetElementAtIndex( int index )
        {
            return _colorsToSwitch[index];
        }

        protected override void SwitchToElement( ISwitchableElement<Color> switchableElement )
        {
            // A null element is ignored and the current color stays as it was, so SetColor only
            // receives a real color.
            if ( switchableElement != null )
            {
                SetColor( switchableElement.Element );
            }
        }

        protected abstract void SetColor( Color color );

        [Serializable]
        protected class ColorElement : ISwitchableElement<Color>
        {
            [SerializeField]
            private Color _color = Color.white;

            public override Color Element => _color;
        }
    }
}
