/*
 * Progress for a sequential step system, kept as the single id of the current step; ids are hashes
 * of step UniqueIds. IncrementStep and TryDecrementStep move through enabled steps using the
 * SequentialSteps description and update the container's state. SetNewStepId dirties the data only
 * on a real change. ShouldBeOnGoingAgain moves a finished sequence onto a step added after its
 * current one.
 */
namespace Drasario.Game.OnBoarding
{
    public sealed class SequentialStepsSaveData : IStepSystemSaveData
    {
        #region Members
        /// <summary>
        /// Zero or below counts as not started in TryDecrementStep and ShouldBeOnGoingAgain.
        /// </summary>
        private int _currentStepId = -1; // current step running

        #endregion

        #region Properties
        public int CurrentStepId => _currentStepId;
        #endregion

        #region Serialization
        public override void Serialize(Serialization.ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _currentStepId, "_currentStepId");
        }

        #endregion

        /// <summary>
        /// Assigns every time but dirties only when the id differs.
        /// </summary>
        public void SetNewStepId(int newStepId)
        {
            int oldStepId = _currentStepId;
            _currentStepId = newStepId;
            if (oldStepId != newStepId)
            {
                SetDirty();
            }
        }
        #region Default values
        /// <summary>
        /// With no enabled step the id is left unchanged and nothing is dirtied.
        /// </summary>
        public void CreateDefaultValues(SequentialSteps sequentialSteps)
        {
            Step step = sequentialSteps.GetFirstEnabledStep();
            if (step != null)
            {
                _currentStepId = step.UniqueId.GetHashCode();
                SetDirty();
            }
        }
        #endregion

        /// <summary>
        /// Moves to the next enabled step and reopens the container. At the end of the sequence, a
        /// true restart condition moves back to the first enabled step without touching the
        /// container state; a false one, or no enabled step, finishes the container and leaves the
        /// id on the last step.
        /// </summary>
        public void IncrementStep(SequentialSteps sequentialSteps, OnBoardingContainerSaveData containerSaveData)
        {
            int oldStepId = _currentStepId;
            // Returns the enabled step after the current id, or null at the end of the sequence.
            Step oldStep = sequentialSteps.GetNextEnabledStep(oldStepId);
            if (oldStep != null)
            {
                SetNewStepId(oldStep.UniqueId.GetHashCode());
                containerSaveData.SetStateOnGoing();
                return;
            }

            // Container finished
            if (sequentialSteps.EvaluateRestartCondition())
            {
                Step firstStep = sequentialSteps.GetFirstEnabledStep();
                if(firstStep != null)
                {
                    SetNewStepId(firstStep.UniqueId.GetHashCode());
                }
                else
                {
                    containerSaveData.SetStateFinished();
                }
            }
            else
            {
                containerSaveData.SetStateFinished();
            }
        }

        /// <summary>
        /// Returns true when the current step moved. From an id of zero or below, or a Finished
        /// container, it jumps to the last enabled step and reopens the container; otherwise it
        /// steps back one enabled step and returns false, with nothing changed, when none comes
        /// before.
        /// </summary>
        public bool TryDecrementStep(SequentialSteps sequentialSteps, OnBoardingContainerSaveData containerSaveData)
        {
            if (_currentStepId <= 0 || containerSaveData.State == OnBoardingContainerSaveData.ContainerState.Finished)
            {
                // if the container was already finished, we don't want to find a retreiveable step (optional), in that case we revalidate the last step for this container
                Step lastEnabledStep = sequentialSteps.GetLastEnbledStep();
                if(lastEnabledStep == null)
                {
                    Common.Logger.LogError(GetType().Name, "Can't find last step");
                    return false;
                }
                int newStepId = lastEnabledStep.UniqueId.GetHashCode();
                SetNewStepId(newStepId);
                containerSaveData.SetStateOnGoing();
                return true;
            }

            // A null result means the current step is the first enabled one.
            Step step = sequentialSteps.GetPreviousEnabledStep(_currentStepId);
            if (step != null)
            {
                SetNewStepId(step.UniqueId.GetHashCode());
                containerSaveData.SetStateOnGoing();
                return true;
            }
            return false;
        }

        #region Virtual methods
        /// <summary>
        /// OnBoardingContainerSaveData calls this only for a Finished container.
        /// </summary>
        public override bool SetToOnGoingAgainIfNecessary(IStepSystem stepSystem)
        {
            return ShouldBeOnGoingAgain(stepSystem as SequentialSteps);
        }

        private bool ShouldBeOnGoingAgain(SequentialSteps sequentialSteps)
        {
            if (sequentialSteps == null)
            {
                Common.Logger.LogError(GetType().Name, "Not a SequentialSteps");
                return false;
            }

            // SequentialSteps can look for new step
            if (_currentStepId <= 0)
            {
                // If _currentStepId <= 0, we did not launch sequentialSteps yet ?
                return false;
            }
            
            // If the current step has since gained a successor, for example a fourth step appended
            // to a finished three-step sequence, the id moves to it and true lets the container
            // reopen there.
            Step nextStep = sequentialSteps.GetNextEnabledStep(_currentStepId);
            if (nextStep == null)
            {
                return false;
            }

            // Find first step that is not validated yet
            _currentStepId = nextStep.UniqueId.GetHashCode();
            return true;
        }

        #endregion
    }
}
