/*
 * Keeps a game-mode clock in a step time record handler, and handles the case with rewind and the
 * case without it in the same way for callers. At pre-start it looks for the game mode's first
 * RewindGameModeModule. If one exists with EnableRewindPlug set, the handler takes the rewind
 * module's frame count and is registered there, so the rewind module advances it and controls
 * whether it runs. Otherwise the handler uses this module's own frame count and is advanced here
 * at the start of each fixed step. In both cases it subscribes to the begin and end fixed-step
 * callback systems, which raise OnBeginUpdateTimeHandler and OnUpdateTimeHandler.
 */
using Drasario.Common;
using Drasario.Common.Record;
using Drasario.DOTS;
using System;
using Unity.Entities;

namespace Drasario.Core.Game
{
	/// <summary>
	/// <para>Wrapper to abstract the differences between using a rewind or not.</para>
	/// </summary>
	public class TimeHandlerGameModeModule : IGameModeModule
	{
		/// <summary>
		/// Capacity of the time record when this module is not plugged into a rewind module.
		/// </summary>
		protected const int DEFAULT_FRAMES_TO_RECORD = 1500;
		protected TimeRecordHandler<StepCircularList<TimeStep>> _timeRecordHandler;

		private BeginFixedStepSimulationCallbackSystem _beginFixedStepSimulationCallbackSystem;
		private EndFixedStepSimulationCallbackSystem _endFixedStepSimulationCallbackSystem;
		private RewindGameModeModule _rewindModule;
		/// <summary>
		/// True only while the handler is registered in a rewind module. Run, Stop, Pause and
		/// Resume do nothing while it is true.
		/// </summary>
		protected bool _usesRewind = false;
		private int _framesToRecord = DEFAULT_FRAMES_TO_RECORD;

		private Action<float> _onBeginUpdateTimeHandlerEvent;
		private Action<float> _onUpdateTimeHandlerEvent;

		/// <summary>
		/// Returns 0 until pre-start has created the handler, and again after Delete.
		/// </summary>
		public float Time => _timeRecordHandler?.Time ?? 0f;

		public RewindGameModeModule RewindModule { get => _rewindModule; set => _rewindModule = value; }

		/// <summary>
		/// Remove-then-add means the same delegate is subscribed at most once.
		/// </summary>
		public event Action<float> OnBeginUpdateTimeHandler
		{
			add
			{
				_onBeginUpdateTimeHandlerEvent -= value;
				_onBeginUpdateTimeHandlerEvent += value;
			}
			remove { _onBeginUpdateTimeHandlerEvent -= value; }
		}

		public event Action<float> OnUpdateTimeHandler
		{
			add
			{
				_onUpdateTimeHandlerEvent -= value;
				_onUpdateTimeHandlerEvent += value;
			}
			remove { _onUpdateTimeHandlerEvent -= value; }
		}

		public TimeHandlerGameModeModule(IGameMode gameMode, int framesToRecord = DEFAULT_FRAMES_TO_RECORD)
			: base(gameMode)
		{
			_framesToRecord = framesToRecord;
		}

        /// <summary>
        /// The handler is taken out of the rewind module before it is deleted, so the rewind module
        /// does not keep a deleted handler.
        /// </summary>
        public override void Delete()
        {
            base.Delete();

            if (_rewindModule != null)
            {
                UnregisterTimeRecordHandlerFromRewind();
                _rewindModule = null;
            }

            if (_timeRecordHandler != null)
            {
                _timeRecordHandler.Delete();
                _timeRecordHandler = null;
            }
        }

        public override void OnGameModePreStart(ref QueuedAsyncOperations queuedAsyncOperations)
		{
			base.OnGameModePreStart(ref queuedAsyncOperations);
			// Leaves _rewindModule null when the game mode has no such module. A module found with
			// EnableRewindPlug off is kept, but this handler is not registered in it.
			GameMode.TryGetFirstModuleOfType(out _rewindModule);

			if (_rewindModule != null && _rewindModule.EnableRewindPlug)
			{
				_timeRecordHandler = new TimeRecordHandler<StepCircularList<TimeStep>>(_rewindModule.FramesToRecord);
				RegisterTimeRecordHandlerInRewind();
			}
			else
			{
				_timeRecordHandler = new TimeRecordHandler<StepCircularList<TimeStep>>(_framesToRecord);
			}

			World mainWorld = CommonDOTSManager.Instance.GetMainWorld();
			_beginFixedStepSimulationCallbackSystem = mainWorld.GetOrCreateSystemManaged<BeginFixedStepSimulationCallbackSystem>();
			_beginFixedStepSimulationCallbackSystem.UpdateHandler += OnBeginFixedStepSimulationCallback;

			_endFixedStepSimulationCallbackSystem = mainWorld.GetOrCreateSystemManaged<EndFixedStepSimulationCallbackSystem>();
			_endFixedStepSimulationCallbackSystem.UpdateHandler += OnEndFixedStepSimulationCallback;
		}

		/// <summary>
		/// The handler itself is kept after stop, so Time still reads its last value until Delete
		/// or RecreateTimeHandler.
		/// </summary>
		public override void OnGameModeStop()
		{
			base.OnGameModeStop();

			if (_rewindModule != null && _rewindModule.EnableRewindPlug)
			{
				UnregisterTimeRecordHandlerFromRewind();
				_rewindModule = null;
			}

			if (_beginFixedStepSimulationCallbackSystem != null)
			{
				_beginFixedStepSimulationCallbackSystem.UpdateHandler -= OnBeginFixedStepSimulationCallback;
				_beginFixedStepSimulationCallbackSystem = null;
			}

			if (_endFixedStepSimulationCallbackSystem != null)
			{
				_endFixedStepSimulationCallbackSystem.UpdateHandler -= OnEndFixedStepSimulationCallback;
				_endFixedStepSimulationCallbackSystem = null;
			}
		}

		private void OnBeginFixedStepSimulationCallback(float deltaTime)
		{
			BeginUpdateTimeHandler(deltaTime);
		}

		private void OnEndFixedStepSimulationCallback(float deltaTime)
		{
			EndUpdateTimeHandler(deltaTime);
		}

		/// <summary>
		/// Requires _rewindModule to be set. The _usesRewind guard keeps the handler from being
		/// added twice under the same owner.
		/// </summary>
		public void RegisterTimeRecordHandlerInRewind()
		{
			if (_usesRewind)
				return;

			_rewindModule.AddRecordHandler(this, _timeRecordHandler);
			_usesRewind = true;
		}

		public void UnregisterTimeRecordHandlerFromRewind()
		{
			if (!_usesRewind)
				return;

			_rewindModule.RemoveRecordHandler(this);
			_usesRewind = false;
		}

		/// <summary>
		/// Invoked from the begin fixed-step callback. Without rewind, the clock advances only
		/// while the handler is in the Running state, before the begin event is raised.
		/// </summary>
		private void BeginUpdateTimeHandler(float deltaTime)
		{
			if (_timeRecordHandler == null)
				return;

			//Only have to update the timer manually when there is no rewind. 
			//Otherwise when the rewind is not started, the uptime is only updated when the record handler is Executed.
			if (!_usesRewind)
			{
				if (_timeRecordHandler.State == RecordHandlerState.Running)
				{
					_timeRecordHandler.Execute(deltaTime);
				}
			}

			_onBeginUpdateTimeHandlerEvent?.Invoke(deltaTime);
		}

		/// <summary>
		/// Raised at the end of each fixed step, after the simulation step, but only while a
		/// handler exists.
		/// </summary>
		private void EndUpdateTimeHandler(float deltaTime)
		{
			if (_timeRecordHandler == null)
				return;

			_onUpdateTimeHandlerEvent?.Invoke(deltaTime);
		}

		/// <summary>
		/// With rewind, this module leaves the handler alone, because the rewind module's PauseAll
		/// pauses it.
		/// </summary>
		public override void OnGameModePaused()
		{
			if (!_usesRewind)
				_timeRecordHandler.Pause();

			base.OnGameModePaused();
		}

		public override void OnGameModeResumed()
		{
			base.OnGameModeResumed();

			if (!_usesRewind)
				_timeRecordHandler.Resume();
		}

		/// <summary>
		/// <para>Recreate a new Time Record Handler for this module, replacing the old one.</para>
		/// <para>This is useful if the Rewind Module changes frames count, or different setup that will require recreating that instance.</para>
		/// </summary>
		public void RecreateTimeHandler()
		{
			// Unregistering first keeps the rewind module from holding the handler that is deleted
			// just below.
			if (_rewindModule != null && _rewindModule.EnableRewindPlug)
			{
				UnregisterTimeRecordHandlerFromRewind();
			}
			
			if (_timeRecordHandler != null)
			{
				_timeRecordHandler.Delete();
				_timeRecordHandler = null;
			}

			// As in pre-start, this registers only when a rewind module exists with
			// EnableRewindPlug on.
			if (_rewindModule != null && _rewindModule.EnableRewindPlug)
			{
				_timeRecordHandler = new TimeRecordHandler<StepCircularList<TimeStep>>(_rewindModule.FramesToRecord);
				RegisterTimeRecordHandlerInRewind();
			}
			else
			{
				_timeRecordHandler = new TimeRecordHandler<StepCircularList<TimeStep>>(_framesToRecord);
			}
		}

		public void Run()
		{
			if (!_usesRewind)
				_timeRecordHandler.Run();
		}

		public void Stop()
		{
			if (!_usesRewind)
				_timeRecordHandler.Stop();
		}

		public void Pause()
		{
			if (!_usesRewind)
				_timeRecordHandler.Pause();
		}

		public void Resume()
		{
			if (!_usesRewind)
				_timeRecordHandler.Resume();
		}

		/// <summary>
		/// With rewind the clock counts as running while the rewind module is reading or writing;
		/// otherwise the handler's own state decides.
		/// </summary>
		public bool IsRunning()
		{
			return _usesRewind
				? (_rewindModule.IsReading || _rewindModule.IsWriting)
				: _timeRecordHandler.State == RecordHandlerState.Running;
		}
	}
}
