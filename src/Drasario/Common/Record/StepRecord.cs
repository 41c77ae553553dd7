using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common.Record
{
    /// <summary>
    /// Contains all steps to save/load.
    /// </summary>
    /// <typeparam name="t_container">Type of step container</typeparam>
    /// <typeparam name="t_step">Type of step</typeparam>
    public class StepRecord<t_container, t_step> : IRecord 
        where t_container : IStepContainer<t_step>, new()
        where t_step : IStep, new()
    {
        #region Public variables

        /// <summary>
        /// Version of the serialized record.
        /// </summary>
        public byte Version { get { return _version; } }

        /// <summary>
        /// Container of all steps in the last record.
        /// </summary>
        public t_container Steps { get { return _steps; } }

        /// <summary>
        /// Max count of steps.
        /// </summary>
        public int MaxStepCount { get { return _maxStepCount; } }

        #endregion Public variables

        #region Private and protected variables

        /// <summary>
        /// Default capacity used by the parameterless constructor, so such a record is sized for up
        /// to 1000 steps.
        /// </summary>
        private static readonly int MAX_STEP_COUNT = 1000;

        private byte _version = 0;
        private t_container _steps;

        private int _maxStepCount = MAX_STEP_COUNT;

        #endregion Private and protected variables

        #region Public functions

        public StepRecord()
        {
            InitSteps();
        }

        /// <summary>
        /// The capacity is set before InitSteps so the container is sized with it. It is not
        /// checked here, so zero or negative values go straight to the container.
        /// </summary>
        public StepRecord(int maxStepCount)
        {
            _maxStepCount = maxStepCount;
            InitSteps();
        }

        /// <summary>
        /// Delete the recorded steps
        /// </summary>
        public virtual void Delete()
        {
            if(_steps != null)
            {
                _steps.Delete();
            }
        }

        /// <summary>
        /// Serializes the version and the steps of the record.
        /// </summary>
        /// <param name="serializer">Serializer handling the data</param>
        public virtual void Serialize(ISerializer serializer, byte parentDataVersion)
        {
            // When writing, the version is taken from the first step so the saved header matches
            // the step layout. An empty or null container keeps the previous version, which is 0
            // on a fresh record.
            if (serializer.IsWriting() && _steps != null && _steps.Count > 0) { _version = _steps[0].GetCurrentVersion(); }

            serializer.Serialize(ref _version, "version");

            // The version handled just above is passed down so each step can skip fields its saved
            // version lacks. Reading must follow the same order: version first, then steps.
            serializer.SerializeObject(ref _steps, "steps", _version);
        }

        #endregion Public functions

        #region Private and protected functions
        /// <summary>
        /// Create steps and init them
        /// </summary>
        private void InitSteps()
        {
            // Each call replaces the container, so any steps held before are dropped.
            _steps = new t_container();

            _steps.Init(_maxStepCount);
        }

        #endregion Private and protected functions
    }
}
