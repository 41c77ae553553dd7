/*
 * Maps a two-state ISwitcher onto colors: Switch runs the base handling first, then passes the
 * serialized on color (white by default) or off color (black by default) to SetColor, which
 * subclasses implement.
 */
using Drasario.Core;
using UnityEngine;

namespace Drasario.CoreUI
{
    public abstract class IColorSwitcher : ISwitcher
    {
        [SerializeField]
        private Color _onColor = Color.white;

        [SerializeField]
        private Color _offColor = Color.black;

        public override void Switch( bool isOn )
        {
            base.Switch( isOn );

            if ( isOn )
            {
                SetColor( _onColor );
            }
            else
            {
                SetColor( _offColor );
            }
        }

        protected abstract void SetColor( Color color );
    }
}
