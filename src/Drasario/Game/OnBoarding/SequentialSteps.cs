/*
 * Serialized definition of a sequential step system: an ordered list of steps plus an optional
 * restart condition. Its lookups find steps by list position or by the int hash of their UniqueId,
 * and skip disabled steps wherever the name says enabled. RuntimeSequentialSteps walks the list
 * through these lookups. It also builds that runtime driver and a container's default save data.
 */
using System;
using System.Collections.Generic;
using Drasario.Core.Tools;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Game.OnBoarding
{
    public sealed class SequentialSteps : IStepSystem
    {
        [DtdSerializeField] private List<Step> _stepsList = new List<Step>();
        [DtdSerializeField] private ConditionValidator _restartCondition;

        public int GetStepsCount()
        {
            return _stepsList.Count;
        }

        public int GetEnabledStepsCount()
        {
            var result = 0;
            var count = GetStepsCount();
            for (var i = 0; i < count; i++)
            {
                if (_stepsList[i].Enabled)
                    result++;
            }

            return result;
        }

        /// <summary>
        /// Linear search; returns the first step whose UniqueId hash equals the id, or null.
        /// </summary>
        public Step GetStepById(int uniqueId)
        {
            var count = _stepsList.Count;
            for (var i = 0; i < count; i++)
            {
                var step = _stepsList[i];
                if (step.UniqueId.GetHashCode() == uniqueId) return step;
            }

            return null;
        }

        public Step GetFirstEnabledStep()
        {
            var count = GetStepsCount();
            for (var i = 0; i < count; i++)
            {
                var step = _stepsList[i];
                if (step.Enabled)
                    return step;
            }

            return null;
        }

        /// <summary>
        /// Scans from the end; null when the list is empty or every step is disabled.
        /// </summary>
        public Step GetLastEnbledStep()
        {
            var count = GetStepsCount();
            for (var i = count-1; i >= 0; i--)
            {
                var step = _stepsList[i];
                if (step.Enabled)
                    return step;
            }

            return null;
        }
        
        
        public int GetStepIndex(Step step)
        {
            return _stepsList.IndexOf(step);
        }

        /// <summary>
        /// Counts the enabled steps before the given one: in [A enabled, B disabled, C enabled],
        /// both B and C get 1. Returns -1 if the step is absent.
        /// </summary>
        public int GetEnabledStepIndex(Step step)
        {
            var index = 0;
            var count = GetStepsCount();
            for (var i = 0; i < count; i++)
            {
                var currentStep = _stepsList[i];
                if (step == currentStep)
                    return index;
                if (currentStep.Enabled)
                    index++;
            }

            return -1;
        }

        /// <summary>
        /// Searches only after the position of the given id. An unknown id gives null, as does
        /// having no enabled step after it.
        /// </summary>
        public Step GetNextEnabledStep(int currentStepId)
        {
            var uniqueIdIndex = GetStepIndexByUniqueId(currentStepId);
            if (uniqueIdIndex < 0)
                return null;
            
            var count = _stepsList.Count;

            for (var i = uniqueIdIndex+1; i < count; i++)
            {
                var currentStep = _stepsList[i];
                if (currentStep.Enabled)
                    return currentStep;
            }

            return null;
        }
        
        /// <summary>
        /// Mirror of GetNextEnabledStep, scanning toward the start of the list.
        /// </summary>
        public Step GetPreviousEnabledStep(int currentStepId)
        {
            var uniqueIdIndex = GetStepIndexByUniqueId(currentStepId);
            if (uniqueIdIndex < 0)
                return null;

            for (var i = uniqueIdIndex - 1; i >= 0; i--)
            {
                var currentStep = _stepsList[i];
                if (currentStep.Enabled)
                    return currentStep;
            }

            return null;
        }

        public override IRuntimeStepSystem ConstructRuntime(OnBoardingContainer container,
            OnBoardingContainerSaveData containerSaveData)
        {
            return new RuntimeSequentialSteps(this, container, containerSaveData);
        }

        public override IStepSystemSaveData CreateDefaultStepSystemSaveData()
        {
            var result = new SequentialStepsSaveData();
            result.CreateDefaultValues(this);
            return result;
        }

        /// <summary>
        /// False when no restart condition is set.
        /// </summary>
        public bool EvaluateRestartCondition()
        {
            return _restartCondition != null && _restartCondition.Evaluate();
        }

        /// <summary>
        /// Index of the first step with that UniqueId hash, or -1.
        /// </summary>
        private int GetStepIndexByUniqueId(int uniqueId)
        {
            var count = _stepsList.Count;
            for (var i = 0; i < count; i++)
            {
                var step = _stepsList[i];
                if (step.UniqueId.GetHashCode() == uniqueId) return i;
            }

            return -1;
        }

    }

}
