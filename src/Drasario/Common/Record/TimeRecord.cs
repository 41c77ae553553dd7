/*
 * Records the time of each frame as TimeStep entries and replays it. On write, each frame stores
 * its delta and the handler's current Time; on read, Time comes from the current step, the next
 * one, or a linear blend of both by RatioToNextStep. TimeStep always serializes its delta and adds
 * Time only when writing or when the parent version is at least 2.
 */
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Common.Record
{
    /// <summary>
    /// Record (read or write) time of each frame.
    /// </summary>
    public class TimeRecordHandler<t_Container> : IReadWriteStepRecordHandler<t_Container, TimeStep> where t_Container : IStepContainer<TimeStep>, new()
    {
        #region Protected functions

        public TimeRecordHandler(int maxNbFrame) : base(maxNbFrame)
        {
        }

        protected override void ReadRecord()
        {
            float t = 0;
            // A ratio of exactly 0 or 1 reads one step directly; otherwise, for example, a ratio
            // of 0.25 between times 2.0 and 2.4 gives 2.1.
            if (RatioToNextStep == 0)
            {
                t = GetStep(CurrentStepIndex).Time;
            }
            else if (RatioToNextStep == 1)
            {
                t = GetStep(CurrentStepIndex + 1).Time;
            }
            else
            {
                float start = GetStep(CurrentStepIndex).Time;
                float end = GetStep(CurrentStepIndex + 1).Time;
                t = Mathf.Lerp(start, end, RatioToNextStep);
            }
            Time = t;
        }

        protected override void WriteRecord(float deltaTime)
        {
            TimeStep f = GetNextFreeStep();
            f.DeltaTime = deltaTime;
            // Time is the handler's current Time when the frame is written, not a sum of the
            // stored deltas.
            f.Time = Time;
            AddStep(f);
        }

        #endregion Protected functions
    }

    /// <summary>
    /// Step containing record infos for TimeRecord
    /// </summary>
    public struct TimeStep : IStep
    {
        #region Public variables

        public float DeltaTime
        {
            get { return _deltaTime; }
            set { _deltaTime = value; }
        }

        public float Time
        {
            get { return _time; }
            set { _time = value; }
        }
        
        #endregion Public variables

        #region Private and protected variables

        private static readonly byte CURRENT_VERSION = 2;

        private float _deltaTime;
        private float _time;
        
        private bool _initialized;

        #endregion Private and protected variables

        #region Public functions
        
        public void Delete()
        {

        }

        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }
        
        public void Initialize()
        {
            _deltaTime = 0f;
            _time = 0f;
            _initialized = true;
        }

        public bool IsInitialized()
        {
            return _initialized;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _deltaTime, "deltaTime");

            // Data read with a parent version below 2 has no Time field, so _time keeps its prior
            // value. When writing, StepRecord stamps the version from GetCurrentVersion, so Time
            // is always emitted.
            if (parentDataVersion >= CURRENT_VERSION || serializer.IsWriting())
            {
                serializer.Serialize(ref _time, "Time");
            }

            // A step that was read counts as initialized without Initialize being called.
            if(serializer.IsReading())
            {
                _initialized = true;
            }
        }
        #endregion Public functions
    }
}
