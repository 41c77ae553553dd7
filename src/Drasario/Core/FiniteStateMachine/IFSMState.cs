/*
 * Base class for states run by FiniteStateMachine. It holds the state's fixed id, the id to go to
 * when it ends, and its active and end-requested flags, which the machine's enter, exit and stop
 * callbacks keep up to date. A state finishes by calling RequestStateEnd, which asks its parent
 * machine to queue the configured next state and then raises StateEndRequested. Subclasses
 * override the lifecycle and update hooks and should call the base versions so the flags and
 * events stay correct.
 */
using System;

namespace Drasario.Core.FiniteStateMachine
{
	public abstract class IFSMState : Common.IDeletable
	{
		public event Action<IFSMState> StateEndRequested
		{
			add { _stateEndRequestedEvent -= value; _stateEndRequestedEvent += value; }
			remove { _stateEndRequestedEvent -= value; }
		}
		
		public event Action StateEntered 
		{
			add { _stateEnteredEvent -= value; _stateEnteredEvent += value; }
			remove { _stateEnteredEvent -= value; }
		}
		
		public event Action StateExited
		{ 
			add { _stateExitedEvent -= value; _stateExitedEvent += value; }
			remove { _stateExitedEvent -= value; }
		}

		public int StateId
		{
			get { return _stateId; }
		}
		
		/// <summary>
		/// The machine calls OnUpdate only when HasUpdate is true and OnLateUpdate only when
		/// HasLateUpdate is true.
		/// </summary>
		public virtual bool HasUpdate { get { return true; } }
		public virtual bool HasFixedUpdate { get { return false; } }
		public virtual bool HasLateUpdate { get { return false; } }
		public bool IsActive { get { return _isActive; } }
		
		/// <summary>
		/// INVALID_STATE_ID means RequestStateEnd queues nothing, NEXT_STATE_ID follows the single
		/// outgoing transition, and any other value is the target id.
		/// </summary>
		public int NextStateId
		{
			get { return _nextStateId; }
			set { _nextStateId = value; }
		}
		
		public bool WasStateEndRequested
		{
			get { return _wasStateEndRequested; } 
		}

		protected FiniteStateMachine ParentFsm
		{
			get { return _parentFsm; }
		}

		public const int NEXT_STATE_ID = -1;
		public const int INVALID_STATE_ID = Int32.MinValue;
		
		private FiniteStateMachine _parentFsm;
		private int _stateId = Int32.MinValue;
		private int _nextStateId = Int32.MinValue;
		private bool _isActive;
		private bool _wasStateEndRequested;

		private Action<IFSMState> _stateEndRequestedEvent;
		private Action _stateEnteredEvent;
		private Action _stateExitedEvent;
		
		// constructor with mandatory variables in order to prevent error when creating the object without id.
		public IFSMState(int stateId, int nextStateId = Int32.MinValue)
		{
			_stateId = stateId;
			_nextStateId = nextStateId;
		}

		public virtual void Delete()
		{
			_parentFsm = null;
			_stateEndRequestedEvent = null;
			_stateEnteredEvent = null;
			_stateExitedEvent = null;
		}

		public virtual void Initialize() {}

		public virtual void OnFsmStarted() {}
		/// <summary>
		/// Resets the flags so a restarted machine does not see a stale end request.
		/// </summary>
		public virtual void OnFsmStopped()
		{
			_isActive = false;
			_wasStateEndRequested = false;
		}

		public virtual void OnFsmPaused() {}
		public virtual void OnFsmResumed() {}

		public virtual void OnEnterState()
		{
			_isActive = true;
			if(_stateEnteredEvent != null) _stateEnteredEvent();
		}
		
		/// <summary>
		/// Clearing the end request keeps OnUpdate's end check from stopping the machine when this
		/// state is entered again later.
		/// </summary>
		public virtual void OnExitState()
		{
			_isActive = false;
			_wasStateEndRequested = false;
			if(_stateExitedEvent != null) _stateExitedEvent();
		}

		public virtual void OnUpdate(float deltaTime) {}
		public virtual void OnFixedUpdate(float deltaTime) {}
		public virtual void OnLateUpdate(float deltaTime) {}

		public void OnStateAddedToFSM(FiniteStateMachine fsm)
		{
			_parentFsm = fsm;
		}
		
		
		/// <summary>
		/// When a next id is set, the state must already belong to a machine, since this calls the
		/// parent. E.g. with NextStateId 3, state 3 is queued only if the active state's
		/// transitions list it; the flag stays set, so if nothing was queued the next update stops
		/// the machine.
		/// </summary>
		public void RequestStateEnd()
		{
			_wasStateEndRequested = true;
			
			if(_nextStateId != INVALID_STATE_ID)
			{
				if(_nextStateId == IFSMState.NEXT_STATE_ID)
				{
					_parentFsm.TryTransitionToNextState();
				}
				else
				{
					_parentFsm.TryTransitionToState(_nextStateId);
				}
			}

			if(_stateEndRequestedEvent != null)
			{
				_stateEndRequestedEvent(this);
			}
		}

		[System.Diagnostics.Conditional("DEBUG_FSM_STATES")]
		protected void LogWarning(string message)
		{
			Drasario.Common.Logger.LogWarning(GetType().Name, message);
		}
		
		[System.Diagnostics.Conditional("DEBUG_FSM_STATES")]
		protected void LogError(string message)
		{
			Drasario.Common.Logger.LogError(GetType().Name, message);
		}
	}
}
