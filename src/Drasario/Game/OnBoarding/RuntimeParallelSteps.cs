/*
 * Runs a container whose steps all play at once. Each enabled step that the save data does not yet
 * mark as validated gets its own live runtime step. RefreshRuntimeSteps builds that list on its
 * first call. On every call it drops the steps that are now validated and marks the container
 * finished once none remain. Steps are matched throughout by the int hash of their UniqueId, which
 * is the form the save data methods take.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Logger = Drasario.Common.Logger;

namespace Drasario.Game.OnBoarding
{
    public sealed class RuntimeParallelSteps : IGenericRuntimeStepSystem<ParallelSteps>
    {
        private ParallelSteps _parallelSteps;
        private ParallelStepsSaveData _parallelStepsSaveData;
        private OnBoardingContainerSaveData _containerSaveData;
        /// <summary>
        /// Set after the first refresh, so the live list is built from save data only once.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Live runtime steps, in step-system order; entries are removed as their steps are
        /// validated.
        /// </summary>
        private List<RuntimeStep> _runtimeStepsList = new List<RuntimeStep>();

        public RuntimeParallelSteps(ParallelSteps parallelSteps, OnBoardingContainer container,
            OnBoardingContainerSaveData containerSaveData) :
            base(parallelSteps, container, containerSaveData)
        {
            _parallelStepsSaveData = containerSaveData.StepSystemSaveData as ParallelStepsSaveData;
            _parallelSteps = parallelSteps;
            _containerSaveData = containerSaveData;
        }

        protected override void OnStepValidated(RuntimeStep runtimeStep)
        {
            var stepUniqueId = runtimeStep.Step.UniqueId.GetHashCode();
            // Persist first, then drop the entry from the live list so the next refresh does not
            // process it again.
            _parallelStepsSaveData.ValidateStep(stepUniqueId, _parallelSteps, _parallelStepsSaveData, _containerSaveData);
            RemoveRuntimeStepFromList(stepUniqueId);
            base.OnStepValidated(runtimeStep);
        }

        public override void Delete()
        {
            IDeletableHelper.DeleteList(_runtimeStepsList);
            _parallelSteps = null;
            _parallelStepsSaveData = null;
            _containerSaveData = null;
            base.Delete();
        }

        public override void RefreshRuntimeSteps()
        {
            if (IsStateFinishedOrInvalid())
            {
                Logger.LogError(GetType().Name, "RefreshRuntimeSteps : try to refresh a finished or invalid stepSystem");
                return;
            }

            if (!_initialized)
            {
                // Ex: three enabled steps, with the second already validated in the save data,
                // yield two runtime steps, each with its triggers plugged.
                var notValidatedSteps = ConstructNotValidatedStepList();
                var count = notValidatedSteps.Count;
                for (var i = 0; i < count; i++)
                {
                    var runtimeStep = ConstructRuntimeStepAndPlugTriggers(notValidatedSteps[i]);
                    _runtimeStepsList.Add(runtimeStep);
                }

                _initialized = true;
            }

            // Walks backwards so that RemoveAt does not shift entries not yet visited. A step is
            // retired when its auto-validation condition holds now, which is then saved. It is
            // also retired when the save data already records it as validated.
            for (var i = _runtimeStepsList.Count - 1; i >= 0; i--)
            {
                var runtimeStep = _runtimeStepsList[i];
                var stepUniqueId = runtimeStep.Step.UniqueId.GetHashCode();
                var autoValidated = runtimeStep.Step.EvaluateAutoValidationCondition();
                if (autoValidated)
                    _parallelStepsSaveData.ValidateStep(stepUniqueId, _parallelSteps, _parallelStepsSaveData, _containerSaveData);

                if (autoValidated || _parallelStepsSaveData.IsStepValidated(stepUniqueId))
                {
                    runtimeStep.Delete();
                    _runtimeStepsList.RemoveAt(i);
                }
            }

            // The container is finished only when no live step remains; with even one step pending
            // it stays open.
            if (_runtimeStepsList.Count <= 0)
                ContainerSaveData.SetStateFinished();
        }

        /// <summary>
        /// Validates each still-live step in the save data and deletes it. Returns the ids of the
        /// steps forced this way and leaves the list empty.
        /// </summary>
        public override List<UniqueId> ForceFinishContainer()
        {
            var forcedStepsUniqueIds = new List<UniqueId>();
            for (var i = _runtimeStepsList.Count - 1; i >= 0; i--)
            {
                var runtimeStep = _runtimeStepsList[i];
                var stepUniqueId = runtimeStep.Step.UniqueId.GetHashCode();
                forcedStepsUniqueIds.Add((UniqueId)stepUniqueId);
                _parallelStepsSaveData.ValidateStep(stepUniqueId, _parallelSteps, _parallelStepsSaveData, _containerSaveData);
                runtimeStep.Delete();
                _runtimeStepsList.RemoveAt(i);
            }

            return forcedStepsUniqueIds;
        }

        private void RemoveRuntimeStepFromList(int stepUniqueID)
        {
            for (var i = _runtimeStepsList.Count - 1; i >= 0; i--)
            {
                if (_runtimeStepsList[i].Step.UniqueId.GetHashCode() == stepUniqueID)
                {
                    _runtimeStepsList.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Leaves out disabled steps and steps already validated, so a reload resumes with only the
        /// outstanding ones.
        /// </summary>
        private List<Step> ConstructNotValidatedStepList()
        {
            var result = new List<Step>();
            var stepSystem = StepSystem;
            var count = stepSystem.GetStepCount();
            for (var i = 0; i < count; i++)
            {
                var step = stepSystem.GetStepAtIndex(i);
                if (step.Enabled && !_parallelStepsSaveData.IsStepValidated(step.UniqueId.GetHashCode()))
                    result.Add(step);
            }

            return result;
        }

        /// <summary>
        /// Returns the first live step, in list order, that has no active restart-context trigger
        /// and whose context is correct; otherwise null.
        /// </summary>
        public override RuntimeStep GetPlayableRuntimeStep()
        {
            var count = _runtimeStepsList.Count;
            for (var i = 0; i < count; i++)
            {
                var runtimeStep = _runtimeStepsList[i];
                if (!runtimeStep.HasActiveRestartContextTrigger() && runtimeStep.Step.IsContextCorrect())
                    return runtimeStep;
            }

            return null;
        }

        /// <summary>
        /// Returns the first live step's forced sequence system that can load, or null.
        /// </summary>
        public override ForcedSequenceSystem GetEligibleForcedSequenceSystem()
        {
            var count = _runtimeStepsList.Count;
            for (var i = 0; i < count; i++)
            {
                var forcedSequenceSystem = _runtimeStepsList[i].Step.ForcedSequenceSystem;
                if (IsForcedSequenceSystemCanLoad(forcedSequenceSystem))
                    return forcedSequenceSystem;
            }

            return null;
        }
    }
}
