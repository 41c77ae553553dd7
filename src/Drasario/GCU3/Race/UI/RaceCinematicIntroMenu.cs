/*
 * A cinematic intro menu that raises a skip event when its button is pressed, and the context that
 * menu uses. The context enables only the next action, turns back off and always shows the mouse.
 */
using Drasario.Core.UI;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Race.UI
{
    public sealed class RaceCinematicIntroMenu : IEdgeBarsMenu<RaceCinematicIntroMenuContext>, Drasario.CoreUI.IToggleableUI
    {
        #region Events

        private System.Action _skipActionPerformedEvent;
        /// <summary>
        /// The add accessor removes the handler before adding it, so subscribing the same handler
        /// twice still gives one call per skip.
        /// </summary>
        public event System.Action SkipActionPerformed
        {
            add
            {
                _skipActionPerformedEvent -= value;
                _skipActionPerformedEvent += value;
            }
            remove => _skipActionPerformedEvent -= value;
        }
        #endregion
        #region Actions
        public void OnSkipButtonPressed()
        {
            _skipActionPerformedEvent?.Invoke();
        }

        #endregion
        #region Unity

        /// <summary>
        /// Clears every subscriber before base teardown, so destroyed menus keep no handlers alive.
        /// </summary>
        protected override void OnDestroy()
        {
            _skipActionPerformedEvent = null;
            base.OnDestroy();
        }
        #endregion
    }

    public sealed class RaceCinematicIntroMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext, ICursorDisableContext
    {
        /// <summary>
        /// Allows only the next action; IsUsingBack is set false after the base constructor runs.
        /// </summary>
        public RaceCinematicIntroMenuContext(BaseUIHandler handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.IsUsingNextAction, OptionFlags.None)
        {
            IsUsingBack = false;
        }

        public bool IsMouseDisplayed => true;
    }
}
