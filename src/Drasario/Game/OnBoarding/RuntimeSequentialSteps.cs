/*
 * Runs a container whose steps play one at a time in list order, with a single runtime step live
 * for the current step. RefreshRuntimeSteps resumes from the step id in the save data. It skips
 * past disabled steps and steps whose auto-validation already holds, saving each move. It then
 * either marks the container finished or builds the runtime step for the step where it stopped.
 * OnStepValidated advances the save data and clears the live step, so the next refresh moves on to
 * the following step.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Logger = Drasario.Common.Logger;

namespace Drasario.Game.OnBoarding
{
    public sealed class RuntimeSequentialSteps : IGenericRuntimeStepSystem<SequentialSteps>
    {
        /// <summary>
        /// Runtime step for the current step; null before the first refresh, after validation, or
        /// after a forced finish.
        /// </summary>
        private RuntimeStep _currentRuntimeStep;
        private SequentialStepsSaveData _sequentialStepSaveData;

        public RuntimeSequentialSteps(SequentialSteps sequentialSteps, OnBoardingContainer container,
            OnBoardingContainerSaveData containerSaveData) :
            base(sequentialSteps, container, containerSaveData)
        {
            _sequentialStepSaveData = containerSaveData.StepSystemSaveData as SequentialStepsSaveData;
        }

        protected override void OnStepValidated(RuntimeStep runtimeStep)
        {
            _currentRuntimeStep = null;
            _sequentialStepSaveData.IncrementStep(StepSystem, ContainerSaveData);
            base.OnStepValidated(runtimeStep);
        }

        public override void Delete()
        {
            if (_currentRuntimeStep != null)
            {
                _currentRuntimeStep.Delete();
                _currentRuntimeStep = null;
            }

            _sequentialStepSaveData = null;
            base.Delete();
        }

        public override void RefreshRuntimeSteps()
        {
            if (IsStateFinishedOrInvalid())
            {
                Logger.LogError(GetType().Name, "RefreshRuntimeSteps : try to refresh a finished or invalid stepSystem");
                return;
            }

            var currentStep = RetrieveCurrentStepFromSaveData();
            while (currentStep != null)
            {
                // The saved step may be disabled; move to the next enabled one and loop again
                // before evaluating anything.
                if(!currentStep.Enabled)
                {
                    currentStep = StepSystem.GetNextEnabledStep(currentStep.UniqueId.GetHashCode());
                    if(currentStep != null)
                        _sequentialStepSaveData.SetNewStepId(currentStep.UniqueId.GetHashCode());
                    continue;
                }
                // Ex: with A auto-valid, B disabled, C not auto-valid and A saved, the loop moves
                // to C because GetNextEnabledStep skips B. It saves C's id and stops there.
                if (!currentStep.EvaluateAutoValidationCondition())
                    break;
                currentStep = StepSystem.GetNextEnabledStep(currentStep.UniqueId.GetHashCode());
                if (currentStep != null)
                    _sequentialStepSaveData.SetNewStepId(currentStep.UniqueId.GetHashCode());
            }

            // Running off the end of the list means no pending step remains.
            if (currentStep == null)
            {
                ContainerSaveData.SetStateFinished();
                return;
            }

            if (_currentRuntimeStep != null)
            {
                // Same step as before: keep the existing runtime step rather than plugging its
                // triggers again.
                if (_currentRuntimeStep.Step == currentStep)
                    return;
                _currentRuntimeStep.Delete();
                _currentRuntimeStep = null;
            }

            _currentRuntimeStep = ConstructRuntimeStepAndPlugTriggers(currentStep);
        }

        public override List<UniqueId> ForceFinishContainer()
        {
            var forcedStepsUniqueIds = new List<UniqueId>();
            if (_currentRuntimeStep != null)
            {
                _currentRuntimeStep.Delete();
                _currentRuntimeStep = null;
            }

            // Points the save data at the last enabled step and increments past it. Only that
            // step's id is returned, or an empty list if no step is enabled.
            var currentStep = StepSystem.GetLastEnbledStep();
            if (currentStep != null)
            {
                forcedStepsUniqueIds.Add(currentStep.UniqueId);
                _sequentialStepSaveData.SetNewStepId(currentStep.UniqueId.GetHashCode());
                _sequentialStepSaveData.IncrementStep(StepSystem, ContainerSaveData);
            }
            
            
            return forcedStepsUniqueIds;
        }

        private Step RetrieveCurrentStepFromSaveData()
        {
            var currentStepUId = _sequentialStepSaveData.CurrentStepId;
            // A non-positive id means no step is stored yet, so start from the first enabled step.
            // If no step is enabled, the lookup below runs with that id instead.
            if (currentStepUId <= 0)
            {
                var firstEnabledStep = StepSystem.GetFirstEnabledStep();
                if (firstEnabledStep != null)
                    return firstEnabledStep;
            }

            var currentStep = StepSystem.GetStepById(currentStepUId);
            if (currentStep != null)
                return currentStep;
            return null;
        }

        /// <summary>
        /// Null when there is no live step, when it has an active restart-context trigger, or when
        /// its context is wrong.
        /// </summary>
        public override RuntimeStep GetPlayableRuntimeStep()
        {
            if(_currentRuntimeStep == null)
                return null;
            
            if(_currentRuntimeStep.HasActiveRestartContextTrigger() || !_currentRuntimeStep.Step.IsContextCorrect())
                return null;
            
            return _currentRuntimeStep;
        }

        public override ForcedSequenceSystem GetEligibleForcedSequenceSystem()
        {
            if (_currentRuntimeStep == null)
                return null;

            var forcedSequenceSystem =
                _currentRuntimeStep.Step.ForcedSequenceSystem;
            if(!IsForcedSequenceSystemCanLoad(forcedSequenceSystem))
                return null;

            return forcedSequenceSystem;
        }
    }
}
