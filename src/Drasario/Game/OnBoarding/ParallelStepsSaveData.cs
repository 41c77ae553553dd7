/*
 * Progress for a parallel step system, kept as the set of validated step ids, each the hash of a
 * step's UniqueId. Steps may be validated or unvalidated in any order. ValidateStep finishes the
 * container once every enabled step is validated, and UnValidateStep reopens it. The ParallelSteps
 * description decides which steps exist and are enabled; only the id list is serialized.
 */
using System.Collections.Generic;

namespace Drasario.Game.OnBoarding
{
    public sealed class ParallelStepsSaveData : IStepSystemSaveData
    {
        #region Members
        /// <summary>
        /// Works as a set: the add paths check Contains first, so an id appears at most once.
        /// </summary>
        private List<int> _validatedStepsList = new List<int>();

        #endregion

        #region Delete
        /// <summary>
        /// Empties the list but keeps the object, then runs the base cleanup.
        /// </summary>
        public override void Delete()
        {
            if (_validatedStepsList != null)
            {
                _validatedStepsList.Clear();
            }
            base.Delete();
        }
        #endregion

        #region Serialization
        public override void Serialize(Serialization.ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _validatedStepsList, "_validatedStepsList");
        }

        #endregion

        #region Default values
        /// <summary>
        /// The ParallelSteps argument is not read; defaults are always an empty set.
        /// </summary>
        public void CreateDefaultValues(ParallelSteps parallelSteps)
        {
            _validatedStepsList = new List<int>();
            SetDirty();
        }

        #endregion

        public bool IsStepValidated(int uniqueID)
        {
            return _validatedStepsList.Contains(uniqueID);
        }

        /// <summary>
        /// An id already present changes nothing, so repeated calls neither dirty nor recheck
        /// completion. The completion check runs on the save data passed in, against parallelSteps:
        /// with three enabled steps and two validated, validating the third finishes the container.
        /// </summary>
        public void ValidateStep(int uniqueID, ParallelSteps parallelSteps, ParallelStepsSaveData parallellStepsSaveData, OnBoardingContainerSaveData containerSaveData)
        {
            if (!_validatedStepsList.Contains(uniqueID))
            {
                _validatedStepsList.Add(uniqueID);
                SetDirty();

                if (parallellStepsSaveData.AreAllStepsFinished(parallelSteps))
                {
                    containerSaveData.SetStateFinished();
                }
            }
        }

        /// <summary>
        /// An id not present changes nothing; otherwise the container returns to OnGoing even if it
        /// was Finished.
        /// </summary>
        public void UnValidateStep(int uniqueID, OnBoardingContainerSaveData containerSaveData)
        {
            if (_validatedStepsList.Contains(uniqueID))
            {
                _validatedStepsList.Remove(uniqueID);
                SetDirty();

                containerSaveData.SetStateOnGoing();
            }
        }

        /// <summary>
        /// Changes only membership and the dirty flag, never the container state, unlike
        /// ValidateStep and UnValidateStep.
        /// </summary>
        public void SetStepValidationValue(int uniqueID, bool validated)
        {
            if (validated)
            {
                if (!_validatedStepsList.Contains(uniqueID))
                {
                    _validatedStepsList.Add(uniqueID);
                    SetDirty();
                }
            }
            else
            {
                if (_validatedStepsList.Contains(uniqueID))
                {
                    _validatedStepsList.Remove(uniqueID);
                    SetDirty();
                }
            }
        }

        /// <summary>
        /// Disabled steps are ignored, so a system with no enabled step counts as finished;
        /// membership is tested with the hash of each step's UniqueId.
        /// </summary>
        public bool AreAllStepsFinished(ParallelSteps parallelSteps)
        {
            int stepCount = parallelSteps.GetStepCount();
            for (int i = 0; i < stepCount; i++)
            {
                Step step = parallelSteps.GetStepAtIndex(i);
                if (step.Enabled)
                {
                    if (!IsStepValidated(step.UniqueId.GetHashCode()))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        #region Virtual methods
        /// <summary>
        /// A finished container reopens when some enabled step, such as one added after completion,
        /// is not validated.
        /// </summary>
        public override bool SetToOnGoingAgainIfNecessary(IStepSystem stepSystem)
        {
            return ShouldBeOnGoingAgain(stepSystem as ParallelSteps);
        }

        private bool ShouldBeOnGoingAgain(ParallelSteps parallelSteps)
        {
            // A step system of another type logs and returns false instead of throwing.
            if (parallelSteps == null)
            {
                Common.Logger.LogError(GetType().Name, "Not a ParallelSteps");
                return false;
            }

            return !AreAllStepsFinished(parallelSteps);
        }

        #endregion
    }
}
