/*
 * Runs an onboarding step that waits for priority clearance, shows the assistance wizard menu and
 * finishes once that menu is destroyed. The serialized AssistanceWizardSequence builds the runtime
 * object, whose three actions run in order through PlayNextAction. The first action files a
 * request with the PriorityManager. The priority callback advances to the second action, which
 * opens the menu and creates a task completion source, and the menu's destruction advances to the
 * third. The task handed back to the priority manager stays pending until the sequence ends or is
 * deleted.
 */
namespace Drasario.GCU3.Game.OnBoarding
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Drasario.Common;
    using Drasario.CoreUI;
    using Drasario.Game.OnBoarding;
    using Drasario.GCU3.Game.PriorityManagement;
    using Drasario.GCU3.UI;
    using Drasario.Serialization;

    public class AssistanceWizardRuntimeSequence : IGenericRuntimeSequence<AssistanceWizardSequence>
    {
        private MenuLoader<AssistanceWizardMenu> _assistanceWizardMenuLoader;
        /// <summary>
        /// Its task is the one returned to the priority manager; it is completed in Sequence2_End,
        /// or in Delete if the sequence is removed early.
        /// </summary>
        private TaskCompletionSource<bool> _sequence1TaskCompletionSource;
        
        public AssistanceWizardRuntimeSequence(AssistanceWizardSequence assistanceWizardSequence) : base(assistanceWizardSequence)
        {
        }
        
        /// <summary>
        /// Detaches from the loader before advancing, so a later destroy of the same menu can't
        /// advance the sequence again; advancing from here reaches Sequence2_End.
        /// </summary>
        private void OnMenuDestroyed()
        {
            if (_assistanceWizardMenuLoader is not null)
            {
                _assistanceWizardMenuLoader.MenuDestroyed -= OnMenuDestroyed;
                _assistanceWizardMenuLoader = null;
            }
            PlayNextAction();
        }

        public override void Start()
        {
            base.Start();
            StartSequence();
        }
        
        /// <summary>
        /// Unsubscribes and completes the pending task so whoever awaits it isn't left waiting when
        /// the sequence is removed early; TrySetResult does nothing if Sequence2_End already
        /// completed it.
        /// </summary>
        public override void Delete()
        {
            if (_assistanceWizardMenuLoader is not null)
            {
                _assistanceWizardMenuLoader.MenuDestroyed -= OnMenuDestroyed;
                _assistanceWizardMenuLoader = null;
            }
            _sequence1TaskCompletionSource?.TrySetResult(true);
            _sequence1TaskCompletionSource = null;
            base.Delete();
        }

        /// <summary>
        /// Order matters: index 0 requests permission, index 1 runs from the priority callback, and
        /// index 2 runs when the menu is destroyed.
        /// </summary>
        protected override List<Action> ConstructSequence()
        {
            List<Action> sequenceActions = new List<Action>();

            sequenceActions.Add(Sequence0_WaitPermission);
            sequenceActions.Add(Sequence1_PlayDialog);
            sequenceActions.Add(Sequence2_End);

            return sequenceActions;
        }

        private void Sequence0_WaitPermission()
        {
            if (BaseSceneSingleton<Drasario.Core.Game.IGameManager, SingletonNotAutoCreatable>.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings priorityManagerSettings) == false)
            {
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }
            // Playback pauses here until the priority manager invokes the callback, since this
            // action never calls PlayNextAction itself.
            BaseSceneSingleton<PriorityManager, SingletonNotAutoCreatable>.Instance.RequestTaskExecution(new PriorityRequest(priorityManagerSettings.OnBoardingPriorityParameters, PlaySequence1_WhenAuthorized));
        }

        /// <summary>
        /// PlayNextAction runs Sequence1_PlayDialog synchronously, which must create the completion
        /// source before the null check below; the returned task completes when the dialog flow
        /// ends.
        /// </summary>
        Task PlaySequence1_WhenAuthorized(CancellationToken token)
        {
            //this will lead to the call of Sequence1_PlayDialog()
            PlayNextAction();

            if (_sequence1TaskCompletionSource == null)
            {
                throw new NullReferenceException("PlayNextAction should have call Sequence1_PlayDialog, which should have lead to creation of _sequence1TaskCompletionSource." +
                                                 "The TCS is still null at this point, so there must be something wrong with that call!");
            }
            return _sequence1TaskCompletionSource.Task;
        }

        private void Sequence1_PlayDialog()
        {
            _sequence1TaskCompletionSource = new TaskCompletionSource<bool>();
            // The loader comes from the shared CommonMenusManager, so this subscription must be
            // matched by the unsubscribes in OnMenuDestroyed and Delete.
            _assistanceWizardMenuLoader = BaseSceneSingleton<CommonMenusManager, SingletonNotAutoCreatable>.Instance.AssistanceWizardMenuLoader;
            _assistanceWizardMenuLoader.MenuDestroyed += OnMenuDestroyed;
            _assistanceWizardMenuLoader.RequestShow();
        }

        private void Sequence2_End()
        {
            // Completes the task returned to the priority manager before the sequence reports
            // itself finished.
            _sequence1TaskCompletionSource.TrySetResult(true);
            SendFinishEvent();
        }
    }

    [MenuPath("Menus/Assistance Wizard")]
    public class AssistanceWizardSequence : Drasario.Game.OnBoarding.ISequence
    {
        public override Drasario.Game.OnBoarding.IRuntimeSequence ConstructRuntime()
        {
            return new AssistanceWizardRuntimeSequence(this);
        }
    }
}
