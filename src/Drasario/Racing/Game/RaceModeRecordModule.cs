/*
 * Records and replays per-step race data through IStepRecordHandler objects held in a
 * RecordHandlerSystem and grouped by an owner object. Once the game mode starts, the end of each
 * fixed DOTS simulation step updates every handler; race start clears all steps and begins
 * writing, and race finish stops recording. StartWriting and StartReading switch every handler's
 * direction and position together, and SetRecordValueInPercent scrubs all of them at once. Pause
 * and resume come from PauseManager and are forwarded to the handlers.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.Record;
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.Racing.Racer;
using Unity.Entities;

namespace Drasario.Racing.Game
{
    public abstract class IRaceModeRecordModule : IRaceModeModule, IPausable
    {
        public IRaceModeRecordModule(IGameMode gameMode) : base(gameMode)
        { }

        public abstract void OnGamePaused();
        public abstract void OnGameResumed();
    }

    public class RaceModeRecordModule : IRaceModeRecordModule
    {
	    /// <summary>
	    /// Stopped is the first member, so a new module is Stopped until a race starts or a start
	    /// method is called.
	    /// </summary>
	    private enum Status
        {
            Stopped,
            Writing,
            Reading
        }


        /// <summary>
        /// Maps each owner object, such as a racer, to the ids _recordHandlerSystem returned for
        /// its handlers, so all of one owner's handlers can be removed together.
        /// </summary>
        private Dictionary<object, List<int>> _objectHandlerIds = new Dictionary<object, List<int>>();
        private RecordHandlerSystem<IStepRecordHandler> _recordHandlerSystem = new RecordHandlerSystem<IStepRecordHandler>();
        private EndFixedStepSimulationCallbackSystem _endFixedStepSimulationCallbackSystem;
        private int _framesToRecord;

        private Status _status;

        private Action _readStartedEvent;
        public event Action ReadStarted
        {
	        add
	        {
		        // Removing before adding keeps a delegate subscribed at most once, even if a
		        // caller adds the same one twice; ReadStopped below follows the same rule.
		        _readStartedEvent -= value;
		        _readStartedEvent += value;
	        }
	        remove
	        {
		        _readStartedEvent -= value;
	        }
        }
        
        private Action _readStoppedEvent;
        public event Action ReadStopped
        {
	        add
	        {
		        _readStoppedEvent -= value;
		        _readStoppedEvent += value;
	        }
	        remove
	        {
		        _readStoppedEvent -= value;
	        }
        }

        public int FramesToRecord => _framesToRecord;

        public bool IsReading => _status == Status.Reading;

        public RaceModeRecordModule(IGameMode gameMode, int framesToRecord) : base(gameMode)
        {
            _framesToRecord = framesToRecord;
            
            // Registration happens at construction rather than at game-mode start and is undone in
            // Delete.
            PauseManager.Instance.RegisterPausable(this);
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

            // Unregisters only when a PauseManager instance still exists at teardown.
            if (PauseManager.HasInstance)
            {
                PauseManager.Instance.UnregisterPausable(this);
            }

            _readStartedEvent = null;
            _readStoppedEvent = null;
            
            base.Delete();
        }

        public void StartWriting()
        {
	        // Listeners get ReadStopped on every switch to writing, even when the module was not
	        // reading.
	        _readStoppedEvent?.Invoke();
	        _status = Status.Writing;

            foreach(var objectHandlerId in _objectHandlerIds)
            {
                foreach (var id in objectHandlerId.Value)
                {
                    IStepRecordHandler handler = _recordHandlerSystem.Get(id);
                    handler.Write = true;

                    // Drops the count back to the current position so writing continues from
                    // there: with StepsCount 100 and CurrentStepIndex 40, StepsCount becomes 41
                    // and later steps are no longer counted.
                    if (handler.CurrentStepIndex < handler.StepsCount)
                    {
                        handler.StepsCount = handler.CurrentStepIndex + 1;
                    }
                }
            }

            _recordHandlerSystem.RunAll();
        }

        public void StartReading()
        {
	        _readStartedEvent?.Invoke();
	        _status = Status.Reading;

            foreach (var objectHandlerId in _objectHandlerIds)
            {
                foreach (var id in objectHandlerId.Value)
                {
                    IStepRecordHandler handler = _recordHandlerSystem.Get(id);
                    handler.Write = false;
                    // Each handler starts on its last recorded step; a handler with no steps gets
                    // index -1.
                    handler.CurrentStepIndex = handler.StepsCount - 1;
                }
            }
            _recordHandlerSystem.RunAll();
        }

        public void StopRecording()
        {
            _status = Status.Stopped;
            _recordHandlerSystem.StopAll();
        }

        public override void OnGameModeStart()
        {
	        base.OnGameModeStart();
	        var world = CommonDOTSManager.Instance.GetMainWorld();
	        // Hooks the end of the main world's fixed-step simulation so handlers advance once per
	        // fixed step with that step's deltaTime.
	        _endFixedStepSimulationCallbackSystem = world.GetOrCreateSystemManaged<EndFixedStepSimulationCallbackSystem>();
            _endFixedStepSimulationCallbackSystem.UpdateHandler += OnDynamicsSystemFixedUpdated;
            RaceMode.RaceStarted += OnRaceStarted;
            RaceMode.RaceFinished += OnRaceFinished;
        }

        public override void OnGameModeStop()
        {
            // Ends any writing or reading before the event sources are detached.
            StopRecording();

            if (RaceMode != null)
            {
                RaceMode.RaceStarted -= OnRaceStarted;
                RaceMode.RaceFinished -= OnRaceFinished;
            }
            if (_endFixedStepSimulationCallbackSystem != null)
            {
                _endFixedStepSimulationCallbackSystem.UpdateHandler -= OnDynamicsSystemFixedUpdated;
                _endFixedStepSimulationCallbackSystem = null;
            }

            base.OnGameModeStop();
        }

        public void SetRecordValueInPercent(float value)
        {
            foreach (var objectHandlerId in _objectHandlerIds)
            {
                foreach (int id in objectHandlerId.Value)
                {
                    IStepRecordHandler handler = _recordHandlerSystem.Get(id);
                    // value acts as a fraction of each handler's own length and the cast
                    // truncates: with StepsCount 101, 0.5 gives step 50 and 1 gives step 100, so
                    // handlers of different lengths land on different indices.
                    var currentFrameIndex = (int)((handler.StepsCount - 1) * value);
                    handler.CurrentStepIndex = currentFrameIndex;
                }
            }
        }

        /// <summary>
        /// Add a record handler to the system
        /// Must pair a record handler with an object (racer), it allows for example to remove a record handler associated with a racer
        /// Add a record handler during record or read doesn't allow future homogenous recording
        /// </summary>
        public void AddRecordHandler(object obj, IStepRecordHandler recordHandler)
        {
            // The system assigns the id; one owner object may hold several handlers.
            int id = _recordHandlerSystem.Add(recordHandler);

            if (_objectHandlerIds.TryGetValue(obj, out var ids))
            {
                ids.Add(id);
                _objectHandlerIds[obj] = ids;
            }
            else
            {
                _objectHandlerIds.Add(obj, new List<int> { id});
            }

            // A handler added mid-session is started immediately so it joins the current writing
            // or reading.
            if(_status == Status.Writing || _status == Status.Reading)
            {
                _recordHandlerSystem.Run(id);
            }
        }

        /// <summary>
        /// Remove every record handler associated with the obj
        /// </summary>
        public void RemoveRecordHandler(object obj)
        {
            if (_objectHandlerIds != null)
            {
                // obj must have been added earlier; the dictionary indexer throws
                // KeyNotFoundException for an unknown key.
                var ids = _objectHandlerIds[obj];
                foreach(var id in ids)
                {
                    _recordHandlerSystem.Remove(id);
                }

                _objectHandlerIds.Remove(obj);
            }
        }

        public int GetLowerStepsCount()
        {
            // Finds the smallest StepsCount over all handlers; with no handlers the Int32.MaxValue
            // start value survives and 0 is returned instead.
            int stepsCount = Int32.MaxValue;

            foreach(var objectHandler in _objectHandlerIds)
            {
                foreach(int id in objectHandler.Value)
                {
                    int count = _recordHandlerSystem.Get(id).StepsCount;

                    if(count < stepsCount)
                    {
                        stepsCount = count;
                    }
                }
            }

            if(stepsCount >= Int32.MaxValue)
            {
                return 0;
            }

            return stepsCount;
        }

        /// <summary>
        /// Runs once per fixed simulation step after OnGameModeStart hooked it.
        /// </summary>
        private void OnDynamicsSystemFixedUpdated(float deltaTime)
        {
			_recordHandlerSystem.Update(deltaTime);
		}

        private void OnRaceStarted()
        {
            // Every handler is emptied before StartWriting, so each race records from an empty
            // buffer.
            foreach (var objectHandlerId in _objectHandlerIds)
            {
                foreach (var id in objectHandlerId.Value)
                {
                    _recordHandlerSystem.Get(id).ClearSteps();
                }
            }

            StartWriting();
        }

        /// <summary>
        /// Both arguments are ignored; any race finish stops recording.
        /// </summary>
        private void OnRaceFinished(bool playerGaveUp, float somefloat)
        {
            StopRecording();
        }

        public override void OnGamePaused()
        {
            _recordHandlerSystem.PauseAll();
        }

        public override void OnGameResumed()
        {
            _recordHandlerSystem.ResumeAll();
        }
    }
}
