/*
 * Base for recording and replaying a sequence of steps held in a StepRecord, with a stack of spare
 * initialized steps that recording reuses. A current step index marks where recording continues
 * and where playback reads. AddStep stores a step after that index, and GetNextFreeStep supplies
 * the object to fill, falling back to the pool. Steps that leave the record by shrinking, clearing
 * or reading go back to the pool. SetStepIndexAndRatio turns a time into the step before it plus
 * the fraction toward the next one.
 */
using Drasario.Common;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.Record
{
    public abstract class IStepRecordHandler<t_container, t_step> : IStepRecordHandler
        where t_container : IStepContainer<t_step>, new()
        where t_step : IStep, new()
    {
        // PUBLIC

        public abstract bool Execute(float deltaTime);

        public int CurrentStepIndex 
        {
            get => _currentStepIndex;
            set => _currentStepIndex = value;
        }

        public RecordHandlerState State
        {
            get => _state;
        }

        public float Time
        {
            get => _time;
            protected set => _time = value;
        }

        protected float RatioToNextStep
        {
            get => _ratioToNextStep;
        }

        public virtual int StepsCount
        {
            get => _record.Steps.Count;
            set
            {
                int newStepsCount = value;
                t_container steps = _record.Steps;

                if (newStepsCount <= steps.Count)
                {
                    // Steps past the new count go back to the pool before the list is
                    // trimmed, so they can be reused. The count can only shrink.
                    for (int i = newStepsCount; i < StepsCount; i++)
                    {
                        _buffer.Push(GetStep(i));
                    }

                    while (_record.Steps.Count != value)
                    {
                        _record.Steps.RemoveAt(_record.Steps.Count - 1);
                    }

                    // Keeps the index inside the shortened list: index 7 with a new count of 5
                    // becomes 4, and a count of 0 gives 0.
                    _currentStepIndex = Mathf.Min(_currentStepIndex, Mathf.Max(newStepsCount - 1, 0));
                }
                else
                {
                    Logger.LogError(GetType().Name, "StepsCount cannot be increased by this method. Use AddStep instead");
                }
            }
        }

        public byte StepsVersion
        {
            get => _record.Version;
        }

        public int MaxStepCount
        {
            get => _record.MaxStepCount;
        }

        protected StepRecord<t_container, t_step> Record
        {
            get => _record;
        }

        public byte Version
        {
            get => _version;
        }

        public virtual bool Write 
        { 
            get => true;
            set { }
        }
        
        protected IStepRecordHandler()
        {
            _record = new StepRecord<t_container, t_step>();
        }

        /// <summary>
        /// Fills the pool with maxStepCount initialized steps, so recording up to that many steps
        /// needs no allocation.
        /// </summary>
        protected IStepRecordHandler(int maxStepCount)
        {
            _record = new StepRecord<t_container, t_step>(maxStepCount);

            for (int i = 0; i < maxStepCount; i++)
            {
                t_step step = new t_step();
                step.Initialize();
                _buffer.Push(step);
            }
        }

        /// <summary>
        /// Deletes the pooled steps, then the record, and nulls both so that a second call does
        /// nothing. Other members dereference these fields without checking, so the handler is not
        /// usable afterwards.
        /// </summary>
        public virtual void Delete()
        {
            if (_buffer != null)
            {
                foreach (var step in _buffer)
                {
                    step.Delete();
                }

                _buffer.Clear();
                _buffer = null;
            }

            if (_record != null)
            {
                _record.Delete();
                _record = null;
            }
        }

        /// <summary>
        /// Moves by deltaSteps, then clamps into the recorded range: index 3 with delta -5 gives 0,
        /// and index 8 with delta 4 over 10 steps gives 9.
        /// </summary>
        public void UpdateCurrentStepIndex(int deltaSteps)
        {
            _currentStepIndex += deltaSteps;
            _currentStepIndex = Mathf.Clamp(_currentStepIndex, 0, StepsCount - 1);
        }

        /// <summary>
        /// Picks the object the next step is written into: after a rewind, the step already
        /// following the current index; otherwise, the step a full container would overwrite. A
        /// null or uninitialized candidate is replaced from the pool, or by a new step when the
        /// pool is empty.
        /// </summary>
        protected virtual t_step GetNextFreeStep()
        {
            t_step nextStep;

            if (_currentStepIndex + 1 < _record.Steps.Count)
            {
                nextStep = _record.Steps[_currentStepIndex + 1];
            }
            else
            {
                nextStep = _record.Steps.GetNextOverwritenStep();
            }

            if (nextStep == null || !nextStep.IsInitialized())
            {
                if (_buffer.Count > 0)
                {
                    nextStep = _buffer.Pop();
                }
                else
                {
                    nextStep = new t_step();
                    nextStep.Initialize();
                    Logger.LogWarning(GetType().Name, "Buffer is too low in nb steps: " + MaxStepCount);
                }
            }

            return nextStep;
        }

        /// <summary>
        /// Records step after the current one and makes it current. After a rewind the step
        /// replaces the one that follows the current index; otherwise it is appended (a full ring
        /// drops its oldest step).
        /// </summary>
        protected virtual void AddStep(t_step step)
        {
            t_container steps = _record.Steps;
            if (_currentStepIndex + 1 < steps.Count)
            {
                steps[_currentStepIndex + 1] = step;
                _currentStepIndex++;
            }
            else
            {
                steps.Add(step);
                _currentStepIndex = steps.Count - 1;
            }
        }

        protected virtual t_step GetStep(int index)
        {
            return _record.Steps[index];
        }

        /// <summary>
        /// Records of steps version 1 kept only each step's delta: a step's time is rebuilt as the
        /// sum of the deltas before it, as Execute advances Time after writing a step.
        /// </summary>
        protected void FillTimeFromDeltaTime()
        {
            var steps = _record.Steps;
            float time = 0f;
            for (int i = 0; i < steps.Count; i++)
            {
                t_step step = steps[i];
                step.Time = time;
                // Written back because t_step may be a value type, in which case the assignment
                // above only changed a copy.
                steps[i] = step;
                // For example, deltas 0.1, 0.2 and 0.3 give times 0, 0.1 and 0.3.
                time += step.DeltaTime;
            }
        }

        public virtual float GetStepTime(int index)
        {
            return _record.Steps[index].Time;
        }

        /// <summary>
        /// Returns every recorded step to the pool before emptying the container, and resets both
        /// the index and Time; State is left unchanged.
        /// </summary>
        public virtual void ClearSteps()
        {
            _currentStepIndex = 0;

            int nbSteps = _record.Steps.Count;
            for (int i = 0; i < nbSteps; i++)
            {
                _buffer.Push(_record.Steps[i]);
            }

            _record.Steps.Clear();
            _time = 0f;
        }

        public void SetStepIndexAndRatio(float time)
        {
            if (StepsCount > 0)
            {
                float ratio;
                CurrentStepIndex = GetStepIndexAndRatio(time, out ratio);
                _ratioToNextStep = ratio;
            }
        }

        public virtual void Serialize(ISerializer serializer, byte parentDataVersion)
        {
            // Steps about to be replaced by the record being read go back to the pool first.
            if(serializer.IsReading())
            {
                int stepsCount = Record.Steps.Count;
                for(int i = 0; i < stepsCount; i++)
                {
                    _buffer.Push(Record.Steps[i]);

                }
            }

            // The handler's version precedes the record in the stream, so reading and writing must
            // both keep this order.
            SerializeVersion(serializer, parentDataVersion);

            serializer.SerializeObject<StepRecord<t_container, t_step>>(ref _record, "record", parentDataVersion);

            //INIT
            if (serializer.IsReading())
            {
                // After a read, playback restarts from the first step; Time and the ratio keep
                // their old values.
                _currentStepIndex = 0;
            }
        }

        protected void SerializeVersion(ISerializer serializer, byte parentDataVersion)
        {
            // On write, the stored value is parentDataVersion; on read, the stream's value
            // replaces it, so Version reports the data's version.
            _version = parentDataVersion;
            serializer.Serialize(ref _version, "version");
        }

        public virtual void Run()
        {
            _state = RecordHandlerState.Running;
        }

        public virtual void Pause()
        {
            _state = RecordHandlerState.Paused;
        }

        public virtual void Resume()
        {
            _state = RecordHandlerState.Running;
        }

        public virtual void Stop()
        {
            _state = RecordHandlerState.Finished;
            _time = 0f;
        }

        // PRIVATE

        private int GetStepIndexAndRatio(float time, out float ratio)
        {
            // Guesses the index by assuming every step lasts as long as the current step's
            // DeltaTime, then searches forward, or backward when the guessed step is already later
            // than time. For example, DeltaTime 0.5 and time 2 guess index 4.
            ratio = 0f;

            if (StepsCount > 0)
            {
                t_step currentStep = GetStep(CurrentStepIndex);
                float timeStep = currentStep.DeltaTime;
                int guessStepIndex = 0;

                // A zero or negative DeltaTime gives no estimate, so the search starts at step 0.
                if(timeStep > 0f)
                {
                    guessStepIndex = Mathf.Clamp((int)(time / timeStep), 0, StepsCount - 1);
                }

                t_step guessStep = GetStep(guessStepIndex);

                int increment = 1;

                if (guessStep != null && guessStep.Time > time)
                {
                    increment = -1;
                }

                return FindSteps(time, guessStepIndex, increment, out ratio);
            }

            return 0;
        }

        private int FindSteps(float time, int beginIndexToSearch, int increment, out float ratio)
        {
            // Walks from beginIndexToSearch in the direction of increment until two neighbours
            // surround time, returns the earlier one, and sets ratio to time's fraction between
            // them. Reaching the end (the last index going forward, 0 going backward) returns that
            // index with ratio 0. For example, step times 0, 0.1 and 0.2 with time 0.15 give index
            // 1 and ratio 0.5.
            ratio = 0f;

            int stepCount = StepsCount;
            int lastStepIndex = stepCount - 1;
            int endIndexToSearch = 0;

            if (increment > 0)
            {
                endIndexToSearch = lastStepIndex;
            }

            int beginStepIndex = Mathf.Clamp(beginIndexToSearch, 0, lastStepIndex);
            t_step beginStep = GetStep(beginIndexToSearch);

            while (beginStepIndex != endIndexToSearch)
            {
                int endStepIndex = beginStepIndex + increment;
                t_step endStep = GetStep(endStepIndex);

                // Comparisons are strict. Going forward, a time equal to a step's time yields that
                // step with ratio 0; going backward, it yields the step before with ratio 1.
                if ((increment > 0 && time < endStep.Time) || (increment < 0 && time > endStep.Time))
                {
                    if (increment > 0)
                    {
                        ratio = Mathf.InverseLerp(beginStep.Time, endStep.Time, time);
                    }
                    else
                    {
                        ratio = Mathf.InverseLerp(endStep.Time, beginStep.Time, time);
                    }

                    if (increment < 0)
                    {
                        return endStepIndex;
                    }
                    else
                    {
                        return beginStepIndex;
                    }
                }

                beginStepIndex = endStepIndex;
                beginStep = endStep;
            }

            return endIndexToSearch;
        }

        // VARIABLES

        private RecordHandlerState _state;
        private StepRecord<t_container, t_step> _record;

        private int _currentStepIndex = 0;
        private byte _version = 0;
        /// <summary>
        /// Fraction from the current step to the next, between 0 and 1 as produced by
        /// Mathf.InverseLerp; only SetStepIndexAndRatio sets it.
        /// </summary>
        private float _ratioToNextStep = 0f;
       
        private float _time = 0f;

        /// <summary>
        /// Spare initialized steps: filled by the constructor and by steps leaving the record, and
        /// drained by GetNextFreeStep.
        /// </summary>
        private Stack<t_step> _buffer = new Stack<t_step>();
    }
}
