/*
 * Stops the notification dialogues as a one-action onboarding step. The action subscribes to
 * MenuHidden on the shared notification menu player, calls StopDialogues, and sends the finish
 * event. The subscription stays until the menu hides, which clears it and calls PlayNextAction, or
 * until Delete removes it.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class StopNotificationDialogueRuntimeSequence : IGenericRuntimeSequence<StopNotificationDialogueSequence>
    {

        #region private members

        private NotificationDialogueMenuPlayer _menuPlayer = null;

        #endregion

        #region constructor

        public StopNotificationDialogueRuntimeSequence(StopNotificationDialogueSequence notificationDialogueSequence)
            : base(notificationDialogueSequence)
        {
            ;
        }

        #endregion

        #region IRuntimeSequence

        public override void Start()
        {
            base.Start();
            StartSequence();
        }

        public override void Delete()
        {
            if (_menuPlayer != null)
            {
                _menuPlayer.MenuHidden -= OnMessageMenuHidden;
                _menuPlayer = null;
            }

            base.Delete();
        }

        #endregion

        #region ISequenceRuntime

        protected override List<System.Action> ConstructSequence()
        {
            // There is only one action, so the stop and the finish happen together, with no wait
            // for permission.
            return new List<System.Action>()
            {
                Sequence_StopDialogueAndEndEvent
            };
        }

        private void Sequence_StopDialogueAndEndEvent()
        {
            _menuPlayer = CommonMenusManager.Instance.NotificationDialogueMenuPlayer;

            // Listen to menu hidden event
            _menuPlayer.MenuHidden += OnMessageMenuHidden;

            _menuPlayer.StopDialogues();

            SendFinishEvent();
        }

        /// <summary>
        /// Unsubscribes on the first hide, so later hides are not handled.
        /// </summary>
        private void OnMessageMenuHidden()
        {
            if (_menuPlayer != null)
            {
                _menuPlayer.MenuHidden -= OnMessageMenuHidden;
                _menuPlayer = null;
            }

            PlayNextAction();
        }

        #endregion
    }
}
