/*
 * Input context for the credits menu with back and menu actions enabled. When the handler is a
 * CreditsMenu, both cancel and menu run the base cancel step and then hide it. The movement
 * overrides only forward to the base.
 */
using Drasario.Core.UI;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.Game.Credits
{
    public class CreditsMenuContext : MenuContext
    {
        public CreditsMenuContext(BaseUIHandler handler, MenuContext ownerContext = null)
            : base(handler, ownerContext, ActionFlags.UseBack | ActionFlags.UseMenu) 
        {
            IsUsingBack = true;
        }

        #region Navigation

        protected override void _OnMenu(BaseEventData eventData)
        {
            // The hide only happens when the handler really is a CreditsMenu; any other handler
            // gets just the base menu handling.
            if(Handler is CreditsMenu creditsMenu)
            {
                base._OnCancel(eventData);
                creditsMenu.Hide();
            }
            
            base._OnMenu(eventData);
        }

        /// <summary>
        /// Takes the same steps as _OnMenu, so cancel and menu end in the same state.
        /// </summary>
        protected override void _OnCancel(BaseEventData eventData)
        {
            if(Handler is CreditsMenu creditsMenu)
            {
                base._OnCancel(eventData);
                creditsMenu.Hide();
            }

            base._OnMenu(eventData);
        }

        #endregion

        #region Movement

        protected override void _OnPrimaryMove(AxisEventData eventData)
        {
            base._OnPrimaryMove(eventData);
        }

        protected override void _OnPrimaryMoveStop(AxisEventData eventData)
        {
            base._OnPrimaryMoveStop(eventData);
        }

        protected override void _OnSecondaryMove(AxisEventData eventData)
        {
            base._OnSecondaryMove(eventData);
        }

        protected override void _OnSecondaryMoveStop(AxisEventData eventData)
        {
            base._OnSecondaryMoveStop(eventData);
        }
        #endregion
    }
}
