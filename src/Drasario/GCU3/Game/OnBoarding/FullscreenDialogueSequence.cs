/*
 * Runs a fullscreen dialogue as a three-step onboarding sequence gated by the priority manager.
 * Step 0 requests an onboarding slot and passes PlaySequence1_WhenAuthorized as the callback; that
 * callback advances to step 1 synchronously and returns the completion source's task, so the slot
 * stays held until the task completes. Step 1 hooks DialogueFinished, registers a fade and plays
 * the script; the dialogue's end advances to step 2, which sends the finish event, completes the
 * task and releases the fade. Delete does the same cleanup if the dialogue is interrupted.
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

    /// <summary>
    /// Waits for onboarding priority, plays a fullscreen dialogue under a fade, and finishes when
    /// the dialogue ends.
    /// </summary>
    public class FullscreenDialogueRuntimeSequence : IGenericRuntimeSequence<FullscreenDialogueSequence>
    {
        /// <summary>
        /// Non-null only from step 1 until the dialogue ends, so Delete uses it to tell whether the
        /// fade and task are still pending.
        /// </summary>
        private FullscreenDialogueMenuPlayer _fullscreenDialogueMenuPlayer;
        /// <summary>
        /// Its task is what the priority manager waits on; completing it frees the onboarding slot.
        /// </summary>
        private TaskCompletionSource<bool> _sequence1TaskCompletionSource;

        public FullscreenDialogueRuntimeSequence(FullscreenDialogueSequence fullscreenDialogueSequence) : base(fullscreenDialogueSequence)
        {
        }

        /// <summary>
        /// Unhooked before advancing, so one dialogue end moves the sequence only once.
        /// </summary>
        private void OnDialogueFinished()
        {
            if (_fullscreenDialogueMenuPlayer is not null)
            {
                _fullscreenDialogueMenuPlayer.DialogueFinished -= OnDialogueFinished;
                _fullscreenDialogueMenuPlayer = null;
            }
            PlayNextAction();
        }

        public override void Start()
        {
            base.Start();
            StartSequence();
        }

        public override void Delete()
        {
            // Reached only while the dialogue is still playing; after a normal end, step 2 has
            // already completed the task and released the fade.
            if (_fullscreenDialogueMenuPlayer is not null)
            {
                _fullscreenDialogueMenuPlayer.DialogueFinished -= OnDialogueFinished;
                _fullscreenDialogueMenuPlayer = null;
                _sequence1TaskCompletionSource?.TrySetResult(true);
                if (BaseSceneSingleton<GCU3FadeManager, SingletonNotAutoCreatable>.HasInstance)
                {
                    BaseSceneSingleton<GCU3FadeManager, SingletonNotAutoCreatable>.Instance.UnregisterFaderRequest(this, 0.5f);
                }
            }
            _sequence1TaskCompletionSource = null;
            base.Delete();
        }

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
            // Missing settings throw before any request is made, so the sequence never reaches
            // step 1.
            if (BaseSceneSingleton<Drasario.Core.Game.IGameManager, SingletonNotAutoCreatable>.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings priorityManagerSettings) == false)
            {
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }
            BaseSceneSingleton<PriorityManager, SingletonNotAutoCreatable>.Instance.RequestTaskExecution(new PriorityRequest(priorityManagerSettings.OnBoardingPriorityParameters, PlaySequence1_WhenAuthorized));
        }

        /// <summary>
        /// Step 1 must run synchronously inside PlayNextAction so the completion source exists when
        /// its task is returned.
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
            // Created first in step 1, so the callback can read it right after PlayNextAction
            // returns.
            _sequence1TaskCompletionSource = new TaskCompletionSource<bool>();
            _fullscreenDialogueMenuPlayer = BaseSceneSingleton<CommonMenusManager, SingletonNotAutoCreatable>.Instance.FullscreenDialogueMenuPlayer;
            _fullscreenDialogueMenuPlayer.DialogueFinished += OnDialogueFinished;
            // Registered with this sequence as owner, so the same owner and duration must be used
            // in the unregister call at the end.
            BaseSceneSingleton<GCU3FadeManager, SingletonNotAutoCreatable>.Instance.RegisterFaderRequest(this, 0.5f);
            // Played only after subscribing, so a dialogue that ends at once still reaches
            // OnDialogueFinished.
            _fullscreenDialogueMenuPlayer.PlayDialogue(Sequence.Script);
        }

        private void Sequence2_End()
        {
            // Copied to a local first because the finish event may delete the sequence, and Delete
            // nulls the field.
            TaskCompletionSource<bool> completionSource = _sequence1TaskCompletionSource;
            SendFinishEvent();
            completionSource.TrySetResult(true);
            // The fade is released only after the priority task is completed.
            BaseSceneSingleton<GCU3FadeManager, SingletonNotAutoCreatable>.Instance.UnregisterFaderRequest(this, 0.5f);
        }
    }

    [MenuPath("Dialogues/Fullscreen Dialogue")]
    public class FullscreenDialogueSequence : ISequence
    {
        /// <summary>
        /// Serialized script handed to the dialogue player in step 1.
        /// </summary>
        [DtdSerializeField]
        private FullScreenDialogueScript _script = new FullScreenDialogueScript();

        public FullScreenDialogueScript Script
        {
            get
            {
                return _script;
            }
        }

        public override IRuntimeSequence ConstructRuntime()
        {
            return new FullscreenDialogueRuntimeSequence(this);
        }
    }
}
