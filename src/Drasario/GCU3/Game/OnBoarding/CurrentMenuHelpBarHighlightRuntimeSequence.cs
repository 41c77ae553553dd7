/*
 * Highlights one help-bar element for the menu context that was opened last, then reports
 * completion straight away. Start runs the base start, applies the highlight using the element id
 * from the linked CurrentMenuHelpBarHighlightSequence, and sends the finish event in the same
 * call, so this step never waits on the player.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class CurrentMenuHelpBarHighlightRuntimeSequence : IGenericRuntimeSequence<CurrentMenuHelpBarHighlightSequence>
    {
        #region constructor

        public CurrentMenuHelpBarHighlightRuntimeSequence(CurrentMenuHelpBarHighlightSequence sequence)
            : base(sequence)
        {
            ;
        }

        #endregion

        #region IRuntimeSequence

        public override void Start()
        {
            base.Start();
            ApplyHelpBarHighlight();
            SendFinishEvent();
        }

        #endregion

        #region protected methods

        protected void ApplyHelpBarHighlight()
        {
            MenuContext lastContext = MenuContextManager.Instance.GetLastContext(ignoreList: null);
            // When no menu context is open, the highlight is skipped, but Start still sends the
            // finish event afterwards.
            if (lastContext == null)
            {
                return;
            }

            HelpBarPanel helpBarPanel = HelpBarPanel.GetInstance();
            // The panel receives the context's runtime type, not the context instance, along with
            // the element id.
            helpBarPanel.SetHighlightedHelpBarElement(Sequence.HelpBarElementUniqueId, lastContext.GetType());
        }

        #endregion
    }
}
