/*
 * Plays one notification dialogue as an onboarding step, in one of two shapes chosen by the
 * authored ShouldEndIfAnotherDialogTriggers flag. When the flag is true, the sequence finishes
 * right after the dialogue starts, so later steps can run while it is still shown. When it is
 * false, the step waits for the menu to be hidden and then finishes. The first action needs no
 * permission and advances immediately. The menu player field also marks the MenuHidden
 * subscription; the hidden handler or Delete clears it.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class NotificationDialogueRuntimeSequence : IGenericRuntimeSequence<NotificationDialogueSequence>
    {

        #region private members

        private NotificationDialogueMenuPlayer _menuPlayer = null;

        #endregion

        #region constructor

        public NotificationDialogueRuntimeSequence(NotificationDialogueSequence notificationDialogueSequence)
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
            // For example, with the flag true the list has two actions, WaitPermission then
            // PlayDialogAndEndEvent; with it false there are three, ending in Sequence2_End once
            // the menu hides.
            if (Sequence.ShouldEndIfAnotherDialogTriggers == true)
            {
                return new List<System.Action>()
                {
                    Sequence0_WaitPermission,
                    Sequence1_PlayDialogAndEndEvent
                };
            }
            else
            {
                return new List<System.Action>()
                {
                    Sequence0_WaitPermission,
                    Sequence1_PlayDialog,
                    Sequence2_End
                };
            }
        }

        private void Sequence0_WaitPermission()
        {
            PlayNextAction();
        }

        private void Sequence1_PlayDialog()
        {
            _menuPlayer = CommonMenusManager.Instance.NotificationDialogueMenuPlayer;

            _menuPlayer.MenuHidden += OnMessageMenuHidden;

            // Compute runtime params
            NotificationDialogueRuntimeInfos runtimeParams = Sequence.DialogueInfos.ComputeRuntimeParameters();
            _menuPlayer.PlayDialogues(new NotificationDialogueRuntimeInfos[] { runtimeParams });
        }

        private void Sequence1_PlayDialogAndEndEvent()
        {
            _menuPlayer = CommonMenusManager.Instance.NotificationDialogueMenuPlayer;

            // Listen to menu hidden event
            _menuPlayer.MenuHidden += OnMessageMenuHidden;

            // Compute runtime params
            NotificationDialogueRuntimeInfos runtimeParams = Sequence.DialogueInfos.ComputeRuntimeParameters();
            _menuPlayer.PlayDialogues(new NotificationDialogueRuntimeInfos[] { runtimeParams });

            // Finishes without waiting for MenuHidden; the subscription stays until the menu hides
            // or Delete runs.
            SendFinishEvent();
        }

        private void Sequence2_End()
        {
            // Only reached through the three-action list, which is built when the flag is false.
            if (Sequence.ShouldEndIfAnotherDialogTriggers == false)
            {
                SendFinishEvent();
            }
        }

        /// <summary>
        /// Drops the subscription before advancing, so a second hide does not advance again.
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
