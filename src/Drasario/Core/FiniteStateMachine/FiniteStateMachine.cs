/*
 * Runs a set of states keyed by integer id, one active at a time, plus an optional global state
 * that is updated alongside it. States and their allowed transitions are registered first, then
 * Start picks the entry state. Transitions are only queued in _nextStateId and are applied at the
 * next OnUpdate or OnLateUpdate, which exit the old state and enter the new one before ticking. A
 * state that asks to end with no transition queued stops the machine, which notifies every state
 * and fires FsmStopped. Int32.MinValue serves as the "no state" id throughout, matching
 * IFSMState.INVALID_STATE_ID.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using UnityEngine;

namespace Drasario.Core.FiniteStateMachine
{
	public class FiniteStateMachine : Drasario.Common.IDeletable
	{
		private IFSMState _globalState;
		/// <summary>
		/// Registered states by StateId; the enumeration order of this dictionary decides the order
		/// of Initialize, OnFsmStarted, OnFsmStopped and the TryGetFirst searches.
		/// </summary>
		private Dictionary<int, IFSMState> _states;
		/// <summary>
		/// Allowed target states per source state id; AddState creates a list for every state it
		/// adds, so a missing key means the id was never added.
		/// </summary>
		private Dictionary<int, List<IFSMState>> _transitions;
		private IFSMState _activeState;
		private bool _isRunning;
		/// <summary>
		/// Id waiting for the next TryChangeStates, or Int32.MinValue when nothing is pending; a
		/// later request overwrites one that has not been applied yet.
		/// </summary>
		private int _nextStateId = Int32.MinValue;
		/// <summary>
		/// Entry state used by Start when no id is given; SetDefaultStateId checks it against the
		/// added states, the constructor does not.
		/// </summary>
		private int _defaultStateId = Int32.MinValue;
		
		/// <summary>
		/// Backing delegate for FsmStopped, invoked at the end of Stop and cleared by Delete.
		/// </summary>
		public Action<FiniteStateMachine> _fsmStoppedEvent;

		public IFSMState ActiveState { get { return _activeState; } }
		public int StatesCount { get { return _states.Count; } }
		public bool IsRunning { get { return _isRunning; } }
		public Dictionary<int, IFSMState> States { get { return _states; } }
		public Dictionary<int, List<IFSMState>> Transitions { get { return _transitions; } }
		public event Action<FiniteStateMachine> FsmStopped 
		{
			// Removing before adding keeps a handler from being subscribed twice through this
			// event.
			add { _fsmStoppedEvent -= value; _fsmStoppedEvent += value; }
			remove { _fsmStoppedEvent -= value; }
		}

		public FiniteStateMachine(int defaultStateId = Int32.MinValue, int maxStates = 8) 
		{
			// Rounds up to a power of two for the initial dictionary sizes, e.g. 5 becomes 8 and 9
			// becomes 16.
			int capacity = Mathf.NextPowerOfTwo(maxStates);
			_states = new Dictionary<int, IFSMState>(capacity);
			_transitions = new Dictionary<int, List<IFSMState>>(capacity);
			_defaultStateId = defaultStateId;
		}

		/// <summary>
		/// Deletes the global state and every registered state, then drops the collections;
		/// afterwards HasState and TryGetState report nothing and Initialize logs an error.
		/// </summary>
		public void Delete()
		{
			if(_globalState != null)
			{
				_globalState.Delete();
				_globalState = null;
			}
			
			if(_states != null)
			{
				foreach(KeyValuePair<int, IFSMState> item in _states)
				{
					item.Value.Delete();
				}
				_states.Clear();
				_states = null;
			}
			
			if(_transitions != null)
			{
				_transitions.Clear();
				_transitions = null;
			}
			
			_activeState = null;
			_fsmStoppedEvent = null;
		}

		/// <summary>
		/// Initializes the global state first, then each registered state; call it after the states
		/// have been added.
		/// </summary>
		public void Initialize()
		{
			if(_states == null) 
			{
				Drasario.Common.Logger.LogError(GetType().Name, "Can't init the FSM because there are no states");
				return;
			}
			
			if(_globalState != null)
			{
				_globalState.Initialize();
			}
			
			foreach(KeyValuePair<int, IFSMState> item in _states) 
			{
				item.Value.Initialize();
			}
		}

		/// <summary>
		/// Only the first non-null state is accepted; passing the instance already set returns
		/// false silently, while a different one logs an error and returns false.
		/// </summary>
		public bool TrySetGlobalState(IFSMState state)
		{
			if(state == null) return false;

			if(_globalState == null) 
			{
				_globalState = state;
				return true;
			}
			else if(_globalState != state)
			{
				Drasario.Common.Logger.LogError(GetType().Name, $"The global state was already set : " + $"{_globalState.StateId} ({_globalState.GetType()})");
			}
			return false;
		}

		/// <summary>
		/// The id must already belong to an added state, otherwise the previous default is kept.
		/// </summary>
		public void SetDefaultStateId(int stateId)
		{
			if(!HasState(stateId))
			{
				Drasario.Common.Logger.LogError(GetType().Name, $"The FSM can't set the default state id to : {stateId}");
				return;
			}
			_defaultStateId = stateId;
		}

		/// <summary>
		/// Registers the state with an empty transition list sized by transitionsCapacity and makes
		/// this machine its parent; a duplicate id is logged and ignored.
		/// </summary>
		public void AddState(IFSMState state, int transitionsCapacity = 8)
		{
			int stateId = state.StateId;
			if(_states.ContainsKey(stateId)) 
			{
				Drasario.Common.Logger.LogError(GetType().Name, $"Can't add state, a state with the same id already exists : {stateId}");
				return;
			}
			
			// Detect FSM loop 
			if(state is IHierarchicalFSMState hsm && hsm.ContainsChildFsm(this, true))
			{
				// A hierarchical state whose child machines already contain this machine, at any
				// depth, would make the machine update itself recursively, so this throws instead
				// of logging.
				throw new FsmLoopException($"Can't add state, you trying to add the state {stateId} to its own child FSM.");
			}
			
			if(!_transitions.ContainsKey(stateId))
			{
				List<IFSMState> transitions = new List<IFSMState>(transitionsCapacity);
				_transitions.Add(stateId, transitions);
				_states.Add(stateId, state);
				state.OnStateAddedToFSM(this);
			} 
			else 
			{
				Drasario.Common.Logger.LogError(GetType().Name, $"Can't add state, transitions for this id already exist : {stateId}");
			}
		}
		
		/// <summary>
		/// Appends transition to the outgoing list of state; the source must already be added, and
		/// a transition already in the list returns false without logging.
		/// </summary>
		public bool AddTransition(IFSMState state, IFSMState transition)
		{
			List<IFSMState> transitions;
			if(!_transitions.TryGetValue(state.StateId, out transitions))
			{
				Drasario.Common.Logger.LogError(GetType().Name, $"Could not find transitions for this id : {state.StateId}");
				return false;
			}
			
			if(!transitions.Contains(transition))
			{
				transitions.Add(transition);
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Same as the overload above, with the source given by id.
		/// </summary>
		public bool AddTransition(int stateId, IFSMState transition)
		{
			List<IFSMState> transitions;
			if(!_transitions.TryGetValue(stateId, out transitions))
			{
				Drasario.Common.Logger.LogError(GetType().Name, $"Could not find transitions for this id : {stateId}");
				return false;
			}
			
			if(!transitions.Contains(transition))
			{
				transitions.Add(transition);
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Resolves the target among this machine's own states, so both ids must be registered;
		/// e.g. AddTransition(1, 2) logs and returns false if state 2 was never added.
		/// </summary>
		public bool AddTransition(int fromStateId, int toStateId)
		{
			IFSMState t;
			if(_states.TryGetValue(toStateId, out t))
			{
				return AddTransition(fromStateId, t);
			}
			Drasario.Common.Logger.LogError(GetType().Name, $"Could not find transition state for this id : {toStateId}");
			return false;
		}

		/// <summary>
		/// Int32.MinValue selects the default id, and an unknown id is logged and leaves the
		/// machine stopped. Nothing is entered here: the id is queued and entered by the first
		/// OnUpdate or OnLateUpdate.
		/// </summary>
		public void Start(int stateId = Int32.MinValue)
		{
			if(_isRunning) return;
			Drasario.Common.IDrasarioLogger.Log<CoreTags.GameMode>("FSM started");

			if(stateId == Int32.MinValue) stateId = _defaultStateId;

			if(HasState(stateId))
			{
				_nextStateId = stateId;
				_isRunning = true;
			}
			else
			{
				Drasario.Common.Logger.LogError(GetType().Name, $"The FSM can't start because the state id is incorrect : {stateId}");
			}

			if(_globalState != null)
			{
				_globalState.OnFsmStarted();
			}
			
			foreach(KeyValuePair<int, IFSMState> item in _states) 
			{
				item.Value.OnFsmStarted();
			}
		}

		/// <summary>
		/// Stop runs first, so the stopped callbacks and FsmStopped fire before the machine starts
		/// again at stateId.
		/// </summary>
		public void Restart(int stateId)
		{
			// This restart can be used if you want to
			// change the state where the fsm must start.
			if (!_isRunning)
			{
				return;
			}
			Stop();
			Start(stateId);
		}

		/// <summary>
		/// Exits the active state, clears the running flag and any queued id, then notifies the
		/// states, then the global state, and last the FsmStopped subscribers. The flag is cleared
		/// before these callbacks, so a hierarchical parent reacting to FsmStopped already sees
		/// this machine as stopped.
		/// </summary>
		public void Stop()
		{
			if(!_isRunning) return;

			Drasario.Common.IDrasarioLogger.Log<CoreTags.GameMode>($"FSM stopped: {this}");

			if(_activeState != null)
			{
				_activeState.OnExitState();
			}
			
			_isRunning = false;
			_activeState = null;
			_nextStateId = Int32.MinValue;
			
			foreach(KeyValuePair<int, IFSMState> item in _states) 
			{
				item.Value.OnFsmStopped();
			}
			
			if(_globalState != null)
			{
				_globalState.OnFsmStopped();
			}
			
			if(_fsmStoppedEvent != null)
			{
				_fsmStoppedEvent.Invoke(this);
			}
		}

		/// <summary>
		/// Per-frame order is end check, pending transitions, global state, then active state. A
		/// state that requested its end without queuing a next state stops the machine here instead
		/// of being updated.
		/// </summary>
		public void OnUpdate(float deltaTime)
		{
			if(!_isRunning) return;
			if(_activeState != null && _activeState.WasStateEndRequested && _nextStateId == Int32.MinValue) 
			{
				Stop();
				return;
			}

			// Transitions run before the update so a state entered this frame is also updated this
			// frame; the check after it returns when an entered state stopped the machine, e.g. by
			// ending with no transitions.
			TryChangeStates();
			if(!_isRunning) return;

			if(_globalState != null && _globalState.HasUpdate)
			{
				_globalState.OnUpdate(deltaTime);
			}

			if(_activeState.HasUpdate)
			{
				_activeState.OnUpdate(deltaTime);
			}
		}

		/// <summary>
		/// Mirrors OnUpdate for late update, so queued transitions can be applied here as well.
		/// </summary>
		public void OnLateUpdate(float deltaTime)
		{
			if(!_isRunning) return;
			if(_activeState != null && _activeState.WasStateEndRequested && _nextStateId == Int32.MinValue) 
			{
				Stop();
				return;
			}

			TryChangeStates();
			if(!_isRunning) return;

			if(_globalState != null && _globalState.HasLateUpdate)
			{
				_globalState.OnLateUpdate(deltaTime);
			}

			if(_activeState.HasLateUpdate)
			{
				_activeState.OnLateUpdate(deltaTime);
			}
		}

		private void TryChangeStates()
		{
			// Use loop to iterate the state buggers immediately.
			while(_nextStateId != Int32.MinValue)
			{
				int stateId = _nextStateId;
				// Cleared before the change so that an id queued by the new state's OnEnterState
				// is kept and handled by the next pass; e.g. entering A immediately requests B,
				// and B is entered in the same call.
				_nextStateId = Int32.MinValue;
				TryChangeState(stateId);
			}
		}

		/// <summary>
		/// Only forwards the pause to the active and global states; the running flag is unchanged,
		/// so OnUpdate keeps ticking the states for as long as it is called.
		/// </summary>
		public void Pause()
		{
			Drasario.Common.IDrasarioLogger.Log<CoreTags.GameMode>($"FSM paused: {this}");

			if(_activeState != null)
			{
				_activeState.OnFsmPaused();
			}
			
			if(_globalState != null)
			{
				_globalState.OnFsmPaused();
			}
		}

		/// <summary>
		/// Resumes in the reverse of Pause's order: global state first, then active state.
		/// </summary>
		public void Resume()
		{
			Drasario.Common.IDrasarioLogger.Log<CoreTags.GameMode>($"FSM resumed: {this}");
			
			if(_globalState != null)
			{
				_globalState.OnFsmResumed();
			}
			
			if(_activeState != null)
			{
				_activeState.OnFsmResumed();
			}
		}

		// Use to transit to the stateId if this state has this transition.
		public bool TryTransitionToState(int newStateId)
		{
			// Looks up the transitions of the active state; with no active state the lookup uses
			// Int32.MinValue and finds nothing. A match only queues the id, and the change happens
			// on the next update.
			List<IFSMState> transitions = TryGetTransitions(_activeState != null ? _activeState.StateId : Int32.MinValue);
			if(transitions == null) return false;

			int count = transitions.Count;
			for(int i = 0; i < count; ++i) 
			{
				if(transitions[i].StateId == newStateId)
				{
					_nextStateId = transitions[i].StateId;
					return true;
				}
			}

			return false;
		}
		
		/// <summary>
		/// For a state with exactly one outgoing transition: no transitions stops the machine at
		/// once, and more than one is logged with nothing queued.
		/// </summary>
		public bool TryTransitionToNextState()
		{
			List<IFSMState> transitions = TryGetTransitions(_activeState != null ? _activeState.StateId : Int32.MinValue);
			if (transitions == null) return false;

			int count = transitions.Count;
			if(count == 0) 
			{
				Stop();
				return false;
			}

			if(count > 1)
			{
				Drasario.Common.Logger.LogError(GetType().Name, $"You can't call TryTransitionToNextState if state has more than one transition / State id : {_activeState.StateId}");
				return false;
			}
			
			_nextStateId = transitions[0].StateId;
			return true;
		}

		/// <summary>
		/// Returns the key of the first state, in dictionary order, that is a T, or Int32.MinValue
		/// when none is.
		/// </summary>
		public bool TryGetFirstStateId<T>(out int stateId) where T : IFSMState
		{
			foreach(var item in _states) 
			{
				if(item.Value is T)
				{
					stateId = item.Key;
					return true;
				}
			}
			stateId = Int32.MinValue;
			return false;
		}
		
		/// <summary>
		/// Depth-first: each state is tested itself, then, when recursive, its child machines are
		/// searched before moving on to the next state.
		/// </summary>
		public bool TryGetFirstState<T>(out T state, bool recursive = false) where T : IFSMState
		{
			foreach(var item in _states) 
			{
				T s = item.Value as T;
				if(s != null)
				{
					state = s;
					return true;
				}
				
				if(recursive)
				{
					IHierarchicalFSMState stateHFSM = item.Value as IHierarchicalFSMState;
					if(stateHFSM != null)
					{
						T s2;
						if(stateHFSM.TryGetFirstState(out s2, true))
						{
							state = s2;
							return true;
						}
					}
				}
			}
			state = default (T);
			return false;
		}

		/// <summary>
		/// Asks each hierarchical state whether fsm is among its children, deeper levels included
		/// when recursive; this machine itself is not compared with fsm.
		/// </summary>
		public bool ContainsChildFsm(FiniteStateMachine fsm, bool recursive)
		{
			if(_states == null) return false;

			foreach(var item in _states) 
			{
				if(item.Value is IHierarchicalFSMState && (item.Value as IHierarchicalFSMState).ContainsChildFsm(fsm, recursive))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// These lookups treat a deleted machine, whose collections are null, as empty instead of
		/// throwing.
		/// </summary>
		private bool HasState(int stateId)
		{
			if(_states == null || !_states.ContainsKey(stateId))
			{
				return false;
			}
			return true;
		}

		private IFSMState TryGetState(int stateId)
		{
			IFSMState state = null;
			if(_states == null || !_states.TryGetValue(stateId, out state))
			{
				return null;
			}
			return state;
		}

		private List<IFSMState> TryGetTransitions(int stateId)
		{
			List<IFSMState> transitions = null;
			if(_transitions == null || !_transitions.TryGetValue(stateId, out transitions))
			{
				return null;
			}
			return transitions;
		}

		/// <summary>
		/// Entering the id that is already active is ignored unless forceChange is set; otherwise
		/// the old state exits before the new one enters, so the child machines of the old state
		/// stop before those of the new one start.
		/// </summary>
		private bool TryChangeState(int stateId, bool forceChange = false)
		{
			IFSMState newState = TryGetState(stateId);
			if(newState == null) 
			{
				return false;
			}

			if(_activeState != null)
			{
				if(_activeState.StateId == stateId && !forceChange)
				{
					return false;
				}
				_activeState.OnExitState();
			}
			_activeState = newState;
			_activeState.OnEnterState();
			return true;
		}

		/// <summary>
		/// Calls are compiled in only when FSM_DEBUG is defined; otherwise the call sites,
		/// arguments included, are removed.
		/// </summary>
		[Conditional("FSM_DEBUG")]
		public void LogWarning(string message, UnityEngine.Object context = null)
		{
			if(context != null)
			{
				Drasario.Common.Logger.LogWarning(GetType().Name, message, context);
			}
			else 
			{
				Drasario.Common.Logger.LogWarning(GetType().Name, message);
			}
		}

		[Conditional("FSM_DEBUG")]
		public void LogError(string message, UnityEngine.Object context = null)
		{
			if(context != null)
			{
				Drasario.Common.Logger.LogError(GetType().Name, message, context);
			}
			else 
			{
				Drasario.Common.Logger.LogError(GetType().Name, message);
			}
		}
	}
}
