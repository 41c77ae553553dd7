/*
 * Save record for one onboarding container: an int id taken from the hash of the container's
 * UniqueId, the version of its step system, that step system's own progress, and a NotStarted,
 * OnGoing or Finished state. CreateDefaultValues fills it from a container, and state changes go
 * through SetNewState so only real changes mark it dirty. IsDirty also reports the nested step
 * data. Serialize handles the id, version, a step-system block tagged with its type name, and the
 * state as an int, in the same order for reading and writing.
 */
namespace Drasario.Game.OnBoarding
{
    public class OnBoardingContainerSaveData : IOnBoardingBaseSaveData, Serialization.ISerializable
    {
        #region Enum
        /// <summary>
        /// The int values are what gets saved, so renumbering members changes how existing saves
        /// load.
        /// </summary>
        public enum ContainerState : int
        {
            NotStarted = 0,
            OnGoing = 1,
            Finished = 2
        }

        #endregion

        #region Members
        /// <summary>
        /// These are the values before CreateDefaultValues runs and after Reset.
        /// </summary>
        private int _uniqueId = -1;
        private int _version = 1;
        private IStepSystemSaveData _stepSystemSaveData = null;
        private ContainerState _state = ContainerState.NotStarted;

        #endregion

        #region Properties
        public int UniqueId => _uniqueId;
        public int Version => _version;
        public IStepSystemSaveData StepSystemSaveData => _stepSystemSaveData;
        public ContainerState State => _state;
        #endregion

        #region Serialization
        public override void Serialize(Serialization.ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _uniqueId, "_uniqueId");
            serializer.Serialize(ref _version, "_version");

            // Must stay between version and state, because reading and writing follow the same
            // field order.
            SerializeStepSystem(ref _stepSystemSaveData, serializer, parentDataVersion);
            
            // The enum goes through an int local because the serializer takes an int by ref; on
            // read, any int is cast, including one outside the three members.
            if (serializer.IsReading())
            {
                int stateRead = 0;
                serializer.Serialize(ref stateRead, "_state");
                _state = (ContainerState)stateRead;
            }
            else
            {
                int state = (int)_state;
                serializer.Serialize(ref state, "_state");
            }
        }

        /// <summary>
        /// The nested step data is owned here, so it is deleted before the base cleanup.
        /// </summary>
        public override void Delete()
        {
            if (_stepSystemSaveData != null)
            {
                _stepSystemSaveData.Delete();
                _stepSystemSaveData = null;

            }
            base.Delete();
        }
        #endregion

        #region Reset
        public override void Reset()
        {
            base.Reset();
            _uniqueId = -1;
            _version = 1;
            // The nested object is kept and reset rather than replaced; it may be null if defaults
            // were never created.
            _stepSystemSaveData?.Reset();
            _state = ContainerState.NotStarted;
        }

        #endregion

        #region Default Values
        public void CreateDefaultValues(OnBoardingContainer container)
        {
            // This hash is the id that OnBoardingSaveData.GetContainerSaveDataById matches.
            _uniqueId = container.UniqueId.GetHashCode();
            _version = container.GenerateDefaultStepSystemVersion();
            _state = ContainerState.NotStarted;

            // The step system is picked by the newly generated version, so the nested data fits
            // that version's step layout.
            IStepSystem stepSystem = container.GetStepSystemFromVersion(_version);
            _stepSystemSaveData = stepSystem.CreateDefaultStepSystemSaveData();
            SetDirty();
        }

        #endregion

        #region State Methods
        public void SetStateOnGoing()
        {
            SetNewState(ContainerState.OnGoing);
        }

        public void SetStateFinished()
        {            
            SetNewState(ContainerState.Finished);
        }

        /// <summary>
        /// Only a Finished container can reopen. It switches to OnGoing and returns true when the
        /// step system for the saved version allows reopening on new content and the nested data
        /// reports work left; that nested call may also move the nested data, for example to a
        /// newly added sequential step.
        /// </summary>
        public bool SetToOnGoingAgainIfNecessary(OnBoardingContainer container)
        {
            if (_state != ContainerState.Finished)
            {
                return false;
            }

            IStepSystem stepSystem = container.GetStepSystemFromVersion(_version);
            if (stepSystem.AllowOnGoingAgainIfNewContent && _stepSystemSaveData.SetToOnGoingAgainIfNecessary(stepSystem))
            {
                SetStateOnGoing();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Assigns every time but dirties only on change, so setting Finished twice marks it dirty
        /// once.
        /// </summary>
        private void SetNewState(ContainerState newState)
        {
            ContainerState oldState = _state;
            _state = newState;
            if (oldState != newState)
            {
                SetDirty();
            }
        }

        #endregion

        #region Dirty
        /// <summary>
        /// The nested step data keeps its own dirty flag, so it is checked before this object's
        /// flag.
        /// </summary>
        public override bool IsDirty()
        {
            if(_stepSystemSaveData != null &&  _stepSystemSaveData.IsDirty())
            {
                return true;
            }
            return base.IsDirty();
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Static helper taking the field by ref so the read path can replace it with a newly built
        /// instance.
        /// </summary>
        private static void SerializeStepSystem(ref IStepSystemSaveData stepSystemSaveData, Serialization.ISerializer serializer, byte parentDataVersion = 0)
        {
            if (serializer.IsReading())
            {
                string stepSystemType = string.Empty;
                serializer.Serialize(ref stepSystemType, "stepSystemType");

                // The tag is the short class name, so renaming SequentialStepsSaveData or
                // ParallelStepsSaveData stops older saves from matching here.
                if(stepSystemType == typeof(SequentialStepsSaveData).Name)
                {
                    SequentialStepsSaveData sequentialStepsSaveData = new SequentialStepsSaveData();
                    serializer.SerializeObject(ref sequentialStepsSaveData, "sequentialSteps", parentDataVersion);

                    stepSystemSaveData = sequentialStepsSaveData;
                }
                else if(stepSystemType == typeof(ParallelStepsSaveData).Name)
                {
                    ParallelStepsSaveData parallelSaveData = new ParallelStepsSaveData();
                    serializer.SerializeObject(ref parallelSaveData, "parallelSteps", parentDataVersion);

                    stepSystemSaveData = parallelSaveData;
                }
                else
                {
                    // An unknown tag logs and leaves the field as it was, without reading any
                    // nested block.
                    Common.Logger.LogError(nameof(OnBoardingContainerSaveData), "Can't load step system type " + stepSystemType);
                }
            }
            else
            {
                // On write, a subtype other than these two logs and writes neither a tag nor a
                // block; the caller still writes the state afterwards.
                string stepSystemType = stepSystemSaveData.GetType().Name;
                if(stepSystemType == typeof(SequentialStepsSaveData).Name)
                {
                    serializer.Serialize(ref stepSystemType, "stepSystemType");
                    SequentialStepsSaveData sequentialSteps = stepSystemSaveData as SequentialStepsSaveData;

                    serializer.SerializeObject(ref sequentialSteps, "sequentialSteps");
                }
                else if(stepSystemType == typeof(ParallelStepsSaveData).Name)
                {
                    serializer.Serialize(ref stepSystemType, "stepSystemType");
                    ParallelStepsSaveData parallelSteps = stepSystemSaveData as ParallelStepsSaveData;

                    serializer.SerializeObject(ref parallelSteps, "parallelSteps");
                }
                else
                {
                    Common.Logger.LogError(nameof(OnBoardingContainerSaveData), "Can't save step system type " + stepSystemType);
                    return;
                }
            }
        }

        #endregion
    }
}
