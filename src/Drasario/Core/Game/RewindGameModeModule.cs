/*
 * Records per-step data through a set of step record handlers and plays it back to rewind the game
 * mode. Handlers are grouped by owner object, so one owner can register several handlers and
 * remove them all in a single call. The module moves between three states: writing records,
 * reading them back, and stopped. While the game mode runs, it subscribes to the end-of-fixed-step
 * callback system in the main DOTS world and advances every handler once per fixed step. Pausing
 * and resuming the game mode pause and resume all handlers, and RewindStarted and RewindStopped
 * let other code react when reading starts or writing starts again.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.Record;
using Drasario.DOTS;
using Unity.Entities;

namespace Drasario.Core.Game
{
    /// <summary>
    /// <para>Apply a rewind behaviour to the Game Mode Record Handlers.</para>
    /// <para>Needs to be added before any TimeHandlerGameModeModule.</para>
    /// </summary>
    public class RewindGameModeModule : IGameModeModule
    {
        protected enum Status
        {
            Stopped,
            Writing,
            Reading
        }

        private bool _enableRewindPlug = true;

        protected EndFixedStepSimulationCallbackSystem _endFixedStepSimulationCallbackSystem;

        /// <summary>
        /// Keys are owner objects, and each value lists the ids that _recordHandlerSystem gave to
        /// that owner's handlers.
        /// </summary>
        protected Dictionary<object, List<int>> _objectHandlerIds = new Dictionary<object, List<int>>(); //int represent the recordHandler ID in recordHandlerSystem.
        private int _framesToRecord;
        protected RecordHandlerSystem<IStepRecordHandler> _recordHandlerSystem = new RecordHandlerSystem<IStepRecordHandler>();

        private Status _status;
        /// <summary>
        /// Set by Enqueue and cleared by Dequeue, so the fixed-step callback is never subscribed
        /// twice and never removed when it was never added.
        /// </summary>
        private bool _fixedStepSimulationCallbackSystemEnqueued;

        private Action _rewindStartedEvent;
        private Action _rewindStoppedEvent;

        public event Action RewindStarted
        {
            // Removing before adding means the same delegate is subscribed at most once, however
            // many times it is added.
            add
            {
                _rewindStartedEvent -= value;
                _rewindStartedEvent += value;
            }
            remove { _rewindStartedEvent -= value; }
        }

        public event Action RewindStopped
        {
            add
            {
                _rewindStoppedEvent -= value;
                _rewindStoppedEvent += value;
            }
            remove { _rewindStoppedEvent -= value; }
        }

        /// <summary>
        /// Frames to be stored in record.
        /// </summary>
        public int FramesToRecord
        {
            get { return _framesToRecord; }
            set { _framesToRecord = value; }
        }

        /// <summary>
        /// Is this game Mode Module currently in reading record state.
        /// </summary>
        public bool IsReading => _status == Status.Reading;

        /// <summary>
        /// Is this game Mode Module currently in writing record state.
        /// </summary>
        public bool IsWriting => _status == Status.Writing;

        public bool EnableRewindPlug
        {
            get => _enableRewindPlug;
            set => _enableRewindPlug = value;
        }

        /// <summary>
        /// The module starts in the Stopped state; writing or reading begins only when
        /// StartWritingRewind or StartReadingRewind is called.
        /// </summary>
        public RewindGameModeModule(IGameMode gameMode, int framesToRecord, bool enableRewindPlug = true)
            : base(gameMode)
        {
            _framesToRecord = framesToRecord;
            _status = Status.Stopped;
            _enableRewindPlug = enableRewindPlug;
        }

        public override void Delete()
        {
            if (_objectHandlerIds != null)
            {
                _objectHandlerIds.Clear();
                _objectHandlerIds = null;
            }

            if (_recordHandlerSystem != null)
            {
                _recordHandlerSystem.Delete();
                _recordHandlerSystem = null;
            }

            // Unsubscribing here means the fixed-step callback stops reaching the handler system
            // that was just deleted.
            DequeueFixedStepSimulationCallbackSystem();

            base.Delete();
        }

        /// <summary>
        /// <para>Start reading the records of all the RecordHandlers.</para>
        /// </summary>
        public void StartReadingRewind()
        {
            _rewindStartedEvent?.Invoke();

            // Each handler stops writing and its index moves to the newest step, StepsCount - 1,
            // so reading starts from the latest recorded step.
            _status = Status.Reading;
            foreach (KeyValuePair<object, List<int>> entry in _objectHandlerIds)
            {
                List<int> handlerIds = entry.Value;
                foreach (int id in handlerIds)
                {
                    IStepRecordHandler handler = _recordHandlerSystem.Get(id);
                    handler.Write = false;
                    handler.CurrentStepIndex = handler.StepsCount - 1;
                }
            }

            _recordHandlerSystem.RunAll();
        }

        /// <summary>
        /// <para>Start writing records in all the RecordHandlers for the duration of the RecordHandlers.</para>
        /// </summary>
        public void StartWritingRewind()
        {
            // Switching to writing is reported through RewindStopped, the counterpart of
            // StartReadingRewind raising RewindStarted.
            _rewindStoppedEvent?.Invoke();

            _status = Status.Writing;
            foreach (KeyValuePair<object, List<int>> entry in _objectHandlerIds)
            {
                List<int> handlerIds = entry.Value;
                foreach (int id in handlerIds)
                {
                    IStepRecordHandler handler = _recordHandlerSystem.Get(id);
                    handler.Write = true;

                    // Discards steps after the current index. Example: 100 steps with the index at
                    // 40 leaves 41 steps, so new records continue from step 40.
                    if (handler.CurrentStepIndex < handler.StepsCount)
                    {
                        handler.StepsCount = handler.CurrentStepIndex + 1;
                    }
                }
            }

            _recordHandlerSystem.RunAll();
        }

        /// <summary>
        /// <para>Stop the loop that fill the records or reads the record of this module.</para>
        /// </summary>
        public void StopRecording()
        {
            // Returns early when already stopped, so StopAll runs only once per session of reading
            // or writing.
            if (_status == Status.Stopped)
                return;

            _status = Status.Stopped;
            _recordHandlerSystem.StopAll();
        }

        /// <summary>
        /// Moves every handler to the same fraction of its own record, with the result truncated.
        /// Example: 101 steps at 0.5 gives index (int)(100 * 0.5) = 50; at 1.0 it gives the last
        /// step, 100.
        /// </summary>
        public void SetRecordsValueInPercent(float percentage)
        {
            foreach (KeyValuePair<object, List<int>> entry in _objectHandlerIds)
            {
                List<int> handlerIds = entry.Value;
                foreach (int id in handlerIds)
                {
                    IStepRecordHandler handler = _recordHandlerSystem.Get(id);
                    int countMin1 = handler.StepsCount - 1;
                    int record = (int)(countMin1 * percentage);
                    handler.CurrentStepIndex = record;
                }
            }
        }

        /// <summary>
        /// Shifts every handler's index by framesToAdd, which can be negative, and returns the
        /// smallest position reached as a fraction of its record, starting from 1. Example: index
        /// 30 of 61 steps gives 30 / 60 = 0.5. With no handlers registered it returns 1.
        /// </summary>
        public float AddOrRemoveFrames(int framesToAdd)
        {
            float curPercentage = 1.0f;
            foreach (KeyValuePair<object, List<int>> entry in _objectHandlerIds)
            {
                List<int> handlerIds = entry.Value;
                foreach (int id in handlerIds)
                {
                    IStepRecordHandler handler = _recordHandlerSystem.Get(id);
                    handler.UpdateCurrentStepIndex(framesToAdd);
                    curPercentage = Math.Min(curPercentage, handler.CurrentStepIndex / (float)(handler.StepsCount - 1));
                }
            }

            return curPercentage;
        }

        /// <summary>
        /// <para>Adds a new record handler to the container.</para>
        /// <para>Like to the physicSimulation, the order by which those record are added is important.</para>
        /// </summary>
        public void AddRecordHandler(object obj, IStepRecordHandler recordHandler)
        {
            // The handler system issues the id; it is stored under obj so that RemoveRecordHandler
            // can find all of obj's handlers later.
            int handlerId = _recordHandlerSystem.Add(recordHandler);
            List<int> curList;
            if (_objectHandlerIds.TryGetValue(obj, out curList))
            {
                curList.Add(handlerId);
                _objectHandlerIds[obj] = curList;
            }
            else
            {
                _objectHandlerIds.Add(obj, new List<int>() { handlerId });
            }

            // A handler added while reading or writing is started at once, so it joins the running
            // session instead of waiting for the next start.
            if (this._status == Status.Writing || this._status == Status.Reading)
            {
                _recordHandlerSystem.Run(handlerId);
            }
        }

        /// <summary>
        /// <para>Removes a record handler from the container, and stop it in case.</para>
        /// </summary>
        public void RemoveRecordHandler(object obj)
        {
            if (_objectHandlerIds == null)
            {
                return;
            }

            // obj must already be registered, because the dictionary indexer throws
            // KeyNotFoundException for an unknown key.
            List<int> list = _objectHandlerIds[obj];
            foreach (int id in list)
            {
                _recordHandlerSystem.Remove(id);
            }

            _objectHandlerIds.Remove(obj);
        }

        /// <summary>
        /// <para>Returns the lower current time for every handlers.</para>
        /// </summary>
        public float GetLowerTimeCount()
        {
            // Positive infinity is a starting value that any real time replaces; if it is still
            // there after the loop, no handler was registered.
            float lowCount = float.PositiveInfinity;
            foreach (KeyValuePair<object, List<int>> entry in _objectHandlerIds)
            {
                List<int> handlerIds = entry.Value;
                foreach (int id in handlerIds)
                {
                    float time = _recordHandlerSystem.Get(id).Time;
                    if (time < lowCount)
                    {
                        lowCount = time;
                    }
                }
            }

            if (lowCount == float.PositiveInfinity)
            {
                return 0.0f; //No time handler found.
            }

            return lowCount;
        }

        public int GetLowerStepsCount()
        {
            // int.MaxValue is the starting value for the minimum; if it is still there after the
            // loop, no handlers were found and 0 is returned.
            int lowCount = int.MaxValue;
            foreach (KeyValuePair<object, List<int>> entry in _objectHandlerIds)
            {
                List<int> handlerIds = entry.Value;
                foreach (int id in handlerIds)
                {
                    int stepsCount = _recordHandlerSystem.Get(id).StepsCount;
                    if (stepsCount < lowCount)
                    {
                        lowCount = stepsCount;
                    }
                }
            }

            if (lowCount >= int.MaxValue)
            {
                return 0; //No time handler found.
            }

            return lowCount;
        }

        /// <summary>
        /// Unlike StartWritingRewind, this sets StepsCount on every handler, even one whose index
        /// is already on the last step.
        /// </summary>
        public void SetAllRecordToLastFrame()
        {
            foreach (KeyValuePair<object, List<int>> entry in _objectHandlerIds)
            {
                List<int> handlerIds = entry.Value;
                foreach (int id in handlerIds)
                {
                    IStepRecordHandler handler = _recordHandlerSystem.Get(id);
                    // Cuts every handler's record so its current index is the last step.
                    handler.StepsCount = handler.CurrentStepIndex + 1;
                }
            }
        }

        /// <summary>
        /// Subscribes to the fixed-step callback only after the base start, so handlers first
        /// advance on the next fixed step after the game mode has started.
        /// </summary>
        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            EnqueueFixedStepSimulationCallbackSystem();
        }

        public override void OnGameModeStop()
        {
            // Stops recording before unsubscribing, so the handlers are stopped before they stop
            // receiving fixed-step updates.
            StopRecording();

            DequeueFixedStepSimulationCallbackSystem();

            base.OnGameModeStop();
        }

        /// <summary>
        /// Runs at the end of each fixed simulation step and advances every registered handler by
        /// that step's delta.
        /// </summary>
        private void OnDynamicsSystemFixedUpdated(float deltaTime)
        {
            _recordHandlerSystem.Update(deltaTime);
        }

        /// <summary>
        /// Queue the end fix update callback system for this Rewind module.
        /// </summary>
        public void EnqueueFixedStepSimulationCallbackSystem()
        {
            if (_fixedStepSimulationCallbackSystemEnqueued)
            {
                return;
            }

            World mainWorld = CommonDOTSManager.Instance.GetMainWorld();
            // GetOrCreateSystemManaged returns the world's existing system or creates one, so this
            // module and other modules share a single callback system.
            _endFixedStepSimulationCallbackSystem = mainWorld.GetOrCreateSystemManaged<EndFixedStepSimulationCallbackSystem>();
            _endFixedStepSimulationCallbackSystem.UpdateHandler += OnDynamicsSystemFixedUpdated;
            _fixedStepSimulationCallbackSystemEnqueued = true;
        }


        /// <summary>
        /// Dequeue the end fix update callback system for this Rewind module.
        /// </summary>
        public void DequeueFixedStepSimulationCallbackSystem()
        {
            if (!_fixedStepSimulationCallbackSystemEnqueued)
            {
                return;
            }

            if (_endFixedStepSimulationCallbackSystem != null)
            {
                _endFixedStepSimulationCallbackSystem.UpdateHandler -= OnDynamicsSystemFixedUpdated;
                _endFixedStepSimulationCallbackSystem = null;
            }

            _fixedStepSimulationCallbackSystemEnqueued = false;
        }

        /// <summary>
        /// Handlers are paused before the base call, and resume only after the base call in
        /// OnGameModeResumed.
        /// </summary>
        public override void OnGameModePaused()
        {
            _recordHandlerSystem.PauseAll();
            base.OnGameModePaused();
        }

        public override void OnGameModeResumed()
        {
            base.OnGameModeResumed();
            _OnGameResumed();
        }

        /// <summary>
        /// Hook for derived modules to change what happens on resume; this version resumes every
        /// handler.
        /// </summary>
        protected virtual void _OnGameResumed()
        {
            _recordHandlerSystem.ResumeAll();
        }
    }
}
