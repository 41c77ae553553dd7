/*
 * Shows the instructions menu as an onboarding step gated by the priority manager. The first
 * action asks the PriorityManager to run PlaySequence1_WhenAuthorized with the onboarding priority
 * parameters. Once authorized, that callback advances to the dialog step and returns the task of
 * the completion source the dialog step created, so the priority request stays pending while the
 * menu is up. Hiding the menu advances to the end step, which completes that task and finishes.
 * Delete also unsubscribes and completes the task, so an early teardown does not leave it pending.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public sealed class InstructionsMenuRuntimeSequence : IGenericRuntimeSequence<InstructionsMenuSequence>
    {
        #region private members

        /// <summary>
        /// Set only while subscribed to MenuHidden; it is cleared by the hidden handler or by
        /// Delete.
        /// </summary>
        private InstructionsMenuPlayer _instructionsMenuPlayer = null;
        /// <summary>
        /// Created in Sequence1_PlayDialog; its task is what the priority request's callback
        /// returns.
        /// </summary>
        private TaskCompletionSource<bool> _sequence1TaskCompletionSource = null;

        #endregion

        #region constructor

        public InstructionsMenuRuntimeSequence(InstructionsMenuSequence instructionsMenuSequence)
            : base(instructionsMenuSequence)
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
            if (_instructionsMenuPlayer != null)
            {
                _instructionsMenuPlayer.MenuHidden -= OnInstructionsMenuHidden;
                _instructionsMenuPlayer = null;
            }

            // The completion source is completed before being dropped so the priority task it
            // backs finishes.
            if (_sequence1TaskCompletionSource != null)
            {
                _sequence1TaskCompletionSource.TrySetResult(true);
            }
            _sequence1TaskCompletionSource = null;
            base.Delete();
        }

        #endregion

        #region ISequenceRuntime

        protected override List<System.Action> ConstructSequence()
        {
            return new List<System.Action>()
            {
                Sequence0_WaitPermission,
                Sequence1_PlayDialog,
                Sequence2_End
            };
        }

        private void Sequence0_WaitPermission()
        {
            GCU3PriorityManagerSettings priorityManagerSettings;
            // Missing settings throw, so the step neither requests priority nor finishes.
            if (BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance.GameSettingsContainer.TryGetSettings(out priorityManagerSettings) == false)
            {
                throw new System.Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }

            PriorityManager.Instance.RequestTaskExecution(new PriorityRequest(priorityManagerSettings.OnBoardingPriorityParameters, PlaySequence1_WhenAuthorized));

        }

        private Task PlaySequence1_WhenAuthorized(CancellationToken token)
        {
            // PlayNextAction must run the dialog step synchronously here, because the completion
            // source it creates is read right after; the check below throws if that did not
            // happen.
            PlayNextAction();

            if (_sequence1TaskCompletionSource == null)
            {
                throw new System.NullReferenceException("PlayNextAction should have call Sequence1_PlayDialog, which should have lead to creation of _sequence1TaskCompletionSource." +
                    "The TCS is still null at this point, so there must be something wrong with that call!");
            }
            return _sequence1TaskCompletionSource.Task;
        }

        private void Sequence1_PlayDialog()
        {
            _sequence1TaskCompletionSource = new TaskCompletionSource<bool>();
            _instructionsMenuPlayer = CommonMenusManager.Instance.InstructionsMenuPlayer;

            // Listen to menu hidden event
            _instructionsMenuPlayer.MenuHidden += OnInstructionsMenuHidden;

            // Each authored instructions entry becomes one runtime info, and the whole set is
            // passed in a single call as an array.
            _instructionsMenuPlayer.PlayInstructions(Sequence.ComputeRuntimeParameters().ToArray());
        }

        private void Sequence2_End()
        {
            // Completes the priority task before finishing; a later TrySetResult from Delete then
            // just returns false.
            _sequence1TaskCompletionSource.TrySetResult(true);
            SendFinishEvent();
        }

        /// <summary>
        /// Unsubscribes first so only one hide is handled per play, then advances to the end step.
        /// </summary>
        private void OnInstructionsMenuHidden()
        {
            if (_instructionsMenuPlayer != null)
            {
                _instructionsMenuPlayer.MenuHidden -= OnInstructionsMenuHidden;
                _instructionsMenuPlayer = null;
            }

            PlayNextAction();
        }
        #endregion
    }
}
