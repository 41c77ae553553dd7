using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using Drasario.Common;
using Drasario.Core.Savegame;
using Drasario.Core.Game;

namespace Drasario.Core.Boot
{
    /// <summary>
    /// Defines a boot seauence in the game.
    /// </summary>
    public abstract class IBootSequence : IGenericManager<IBootSequence>
    {
        // The current step performed.
        private IBootStep _currentStep;

        // The total amount of IBootSteps in this boot sequence.
        private int _stepCount = 0;

        // The tag for the logger.
        public const string LOGGING_LABEL = "Boot sequence";

        //The boot sequence is finished
        private bool _isFinished = false;

        #region Events

        /// <summary>
        /// Adding removes the handler first, so subscribing the same delegate twice still leaves
        /// one copy and it is invoked once per step.
        /// </summary>
        private System.Action<IBootStep> _stepStartedEvent;
        public event System.Action<IBootStep> StepStartedEvent
        {
            add
            {
                _stepStartedEvent -= value;
                _stepStartedEvent += value;
            }
            remove
            {
                _stepStartedEvent -= value;
            }
        }

        private System.Action<IBootStep> _stepFinishedEvent;
        public event System.Action<IBootStep> StepFinishedEvent
        {
            add
            {
                _stepFinishedEvent -= value;
                _stepFinishedEvent += value;
            }
            remove
            {
                _stepFinishedEvent -= value;
            }
        }

        private System.Action _bootFinishedEvent;
        public event System.Action BootFinishedEvent
        {
            add
            {
                _bootFinishedEvent -= value;
                _bootFinishedEvent += value;
            }
            remove
            {
                _bootFinishedEvent -= value;
            }
        }

        #endregion

        #region Instance members

        /// <summary>
        /// Gets whether or not the boot is finished.
        /// </summary>
        public bool IsFinished
        {
            get { return _isFinished; }
        }

        /// <summary>
        /// The boot steps remaining to be processed.
        /// </summary>
        protected abstract List<IBootStep> StepQueue { get; }

        /// <summary>
        /// The boot step currently being processed. Null if none remaining.
        /// </summary>
        public IBootStep CurrentStep
        {
            get { return _currentStep; }
        }

        /// <summary>
        /// Progress of the boot sequence. It is computed by comparing the total count of boot steps to the remaining ones.
        /// It does not take into account the progress of the step being currently processed.
        /// </summary>
        public float Progress
        {
            // Before the first step, and with an empty queue where _stepCount is 0, this divides
            // by zero: 0/0 gives NaN and a positive count gives negative infinity.
            get { return 1f - ((float)StepQueue.Count / _stepCount); }
        }

        /// <summary>
        /// Boots the game.
        /// </summary>
        protected override async void Start()
        {
            base.Start();

            // async void: an exception rethrown from a step escapes here with no caller to observe
            // it, so boot just stops after logging.
            await BootUp();
        }

        private async Task BootUp()
        {
            _isFinished = false;

            // Blocking steps run first; non-blocking tasks started along the way are only awaited
            // after BootFinishedEvent has fired.
            await BootStepsTasks();
            await NonBlockingStepsCleaning();
        }

        private async Task BootStepsTasks()
        {
            //Compute the step count.
            _stepCount = StepQueue.Count;

            IDrasarioLogger.Log<CoreTags.Boot>("Boot sequence STARTED");
            IDrasarioLogger.Log<CoreTags.Boot>($"Progress: {Progress * 100} %");

            // Invokes all remaining steps in the sequence.
            while (StepQueue.Count > 0)
            {
                try
                {
                    // Steps are consumed: once removed a step is gone from the queue, which is why
                    // Progress falls as the queue shrinks.
                    _currentStep = StepQueue.RemoveFirst();
                    _stepStartedEvent?.Invoke(_currentStep);

                    if(_currentStep.IsNonBlocking)
                    {
                        // The task is started but not awaited, so StepFinishedEvent fires for a
                        // non-blocking step while it may still be running, and its IsDone may
                        // still be false.
                        _nonBlockingSteps.Add(_currentStep.Process());
                    }
                    else
                    {
                        await _currentStep.Process();
                    }

                    IDrasarioLogger.Log<CoreTags.Boot>($"Progress: {Progress * 100} %");
                    _stepFinishedEvent?.Invoke(_currentStep);
                }
                catch (System.Exception e)
                {
                    IDrasarioLogger.LogError<CoreTags>(
                        $"Exception while booting on step {_currentStep.Name}. Investigate, as this is highly dangerous. Full Exception : {e}.");
                    // Rethrowing with "throw e" resets the stack trace; the full exception text is
                    // already in the log line above.
                    throw e;
                }
            }

            _currentStep = null;
            // Set before OnSequenceFinished and BootFinishedEvent so handlers see IsFinished as
            // true.
            _isFinished = true;
            
            OnSequenceFinished();
            _bootFinishedEvent?.Invoke();

            IDrasarioLogger.Log<CoreTags.Boot>("Boot sequence FINISHED");
        }

        protected virtual void OnSequenceFinished()
        {

        }

        #region Non-blocking steps

        private List<Task> _nonBlockingSteps = new List<Task>();

        private async Task NonBlockingStepsCleaning()
        {
            // We wait for all non-blocking steps to finish.	
            while (_nonBlockingSteps.Count > 0)
            {
                // A faulted non-blocking task is removed like any other; its exception is not
                // observed here.
                Task finishedTask = await Task.WhenAny(_nonBlockingSteps);
                _nonBlockingSteps.Remove(finishedTask);

                IDrasarioLogger.Log<CoreTags.Boot>($"A non-blocking step just finished, {_nonBlockingSteps.Count} remaining");
            }
        }

        #endregion
        #endregion
    }
}
