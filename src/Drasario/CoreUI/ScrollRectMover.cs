/*
 * Lets directional input scroll a ScrollRect on the same GameObject. Input arrives through three
 * paths: the Selectable's OnMove and the primary and secondary move handlers, each gated by its
 * own flag. Each path scales the move vector by _speed in ComputeSpeed and passes it to TryMove.
 * TryMove shifts the normalized scroll positions by that speed times the frame's unscaled time.
 */
using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    [RequireComponent( typeof( ScrollRect ) )]
    public class ScrollRectMover : Selectable, IPrimaryMoveHandler, ISecondaryMoveHandler
    {
        [Tooltip( "Moves with the DrasarioModule's OnPrimaryMove" )]
        [SerializeField]
        private bool _primaryMove = true;

        [Tooltip( "Moves with the DrasarioModule's OnSecondaryMove" )]
        [SerializeField]
        private bool _secondaryMove = false;

        [field: SerializeField]
        private ScrollRect _scrollRect = null;

        [Tooltip( "Normalized speed at which the ScrollRect will move. 2 means the whole distance in 0.5 seconds." )]
        [SerializeField]
        private float _speed = 1;

        [Header( "Controls" )]
        [Tooltip( "Moves with the UnityUI's OnMove" )]
        [SerializeField]
        private bool _selectableMove = false;

        #region OnMove

        public override void OnMove( AxisEventData eventData )
        {
            if ( _selectableMove )
            {
                Vector2 speed = ComputeSpeed( eventData.moveVector );
                // TryMove always returns true. With _selectableMove on, the event is therefore
                // consumed here and the base Selectable never receives it for navigation.
                if ( TryMove( speed ) )
                {
                    return;
                }
            }

            base.OnMove( eventData );
        }

        void IPrimaryMoveHandler.OnPrimaryMove( AxisEventData eventData )
        {
            if ( _primaryMove )
            {
                Vector2 speed = ComputeSpeed( eventData.moveVector );
                TryMove( speed );
            }
        }

        void ISecondaryMoveHandler.OnSecondaryMove( AxisEventData eventData )
        {
            if ( _secondaryMove )
            {
                Vector2 speed = ComputeSpeed( eventData.moveVector );
                TryMove( speed );
            }
        }

        public bool TryMove( Vector2 moveSpeed )
        {
            // Unscaled time keeps scrolling working while Time.timeScale is zero. Example: speed 2
            // with a full up vector (0, 1) at 0.016 s per frame adds 0.032 to the vertical
            // position, crossing the whole range in 0.5 s.
            Vector2 offset = Time.unscaledDeltaTime * moveSpeed;
            _scrollRect.horizontalNormalizedPosition += offset.x;
            _scrollRect.verticalNormalizedPosition += offset.y;
            return true;
        }
        #endregion OnMove

        #region ComputationIntents
        private Vector2 ComputeSpeed( Vector2 moveVector )
        {
            return _speed * moveVector;
        }
        #endregion ComputationIntents
    }
}
