/*
 * State that owns child state machines and drives them from its own lifecycle: entering starts
 * each child at its default state, exiting stops them, and update, pause, resume, initialize and
 * delete are forwarded in list order after the base behavior. When every child machine has stopped
 * while this state is active and its parent machine runs, it raises ChildrenFsmStopped and ends
 * itself through RequestStateEnd. Adding children, and adding this state to a machine, both check
 * against a machine becoming nested inside itself.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Core.FiniteStateMachine
{
	public abstract class IHierarchicalFSMState : IFSMState
	{
		/// <summary>
		/// Kept true so the parent machine always calls OnUpdate, which is what ticks the child
		/// machines.
		/// </summary>
		public override bool HasUpdate { get { return true; } }
		
		public List<FiniteStateMachine> ChildrenFSMs {get => _childrenFSMs; }
		
		public event Action<IHierarchicalFSMState> ChildrenFsmStopped
		{
			add { _childrenFsmStoppedEvent -= value; _childrenFsmStoppedEvent += value; }
			remove { _childrenFsmStoppedEvent -= value; }
		}
		
		private List<FiniteStateMachine> _childrenFSMs;
		private Action<IHierarchicalFSMState> _childrenFsmStoppedEvent;

		public IHierarchicalFSMState(int stateId, int nextStateId = Int32.MinValue) : base(stateId, nextStateId) {}

		public override void Delete()
		{
			// base.Delete runs first and clears the parent link, so stopping the children below
			// does not make this state request its end.
			base.Delete();
			
			if(_childrenFSMs != null)
			{
				foreach(FiniteStateMachine fsm in _childrenFSMs) 
				{
					fsm.Stop();
					fsm.Delete();
				}
				_childrenFSMs = null;
			}
			
			_childrenFsmStoppedEvent = null;
		}

		public override void Initialize()
		{
			base.Initialize();
			
			if(_childrenFSMs != null)
			{
				foreach(FiniteStateMachine fsm in _childrenFSMs) 
				{
					fsm.Initialize();
				}
			}
		}

		public override void OnEnterState()
		{
			base.OnEnterState();
			if(_childrenFSMs != null)
			{
				foreach(FiniteStateMachine fsm in _childrenFSMs) 
				{
					// INVALID_STATE_ID makes each child start at its own default state; the
					// children enter it on their next update.
					fsm.Start(INVALID_STATE_ID);
				}
			}
		}

		public override void OnExitState()
		{
			// base.OnExitState clears IsActive before the children are stopped, so their
			// FsmStopped notifications do not make this state request its end.
			base.OnExitState();
			
			if(_childrenFSMs != null)
			{
				foreach(FiniteStateMachine fsm in _childrenFSMs) 
				{
					fsm.Stop();
				}
			}
		}

		public override void OnUpdate(float deltaTime)
		{
			base.OnUpdate(deltaTime);

			if(_childrenFSMs != null)
			{
				foreach(FiniteStateMachine fsm in _childrenFSMs) 
				{
					fsm.OnUpdate(deltaTime);
				}
			}
		}

		public override void OnLateUpdate(float deltaTime)
		{
			base.OnLateUpdate(deltaTime);
			
			if(_childrenFSMs != null)
			{
				foreach(FiniteStateMachine fsm in _childrenFSMs) 
				{
					fsm.OnLateUpdate(deltaTime);
				}
			}
		}

		public override void OnFsmPaused()
		{
			base.OnFsmPaused();
			
			if(_childrenFSMs != null)
			{
				foreach(FiniteStateMachine fsm in _childrenFSMs) 
				{
					fsm.Pause();
				}
			}
		}

		public override void OnFsmResumed()
		{
			base.OnFsmResumed();
			
			if(_childrenFSMs != null)
			{
				foreach(FiniteStateMachine fsm in _childrenFSMs) 
				{
					fsm.Resume();
				}
			}
		}

		public override void OnFsmStopped()
		{
			base.OnFsmStopped();

			if(IsActive && _childrenFSMs != null) 
			{
				foreach(FiniteStateMachine fsm in _childrenFSMs) 
				{
					fsm.Stop();
				}
			}
		}

		/** Try to transit to the stateId only if this fsm has this transition. */ 
		public bool RequestChildFsmStateTransition(int fsmIndex, int transitionId)
		{
			// fsmIndex counts the children in AddChildFsm order; an index out of range throws from
			// the list indexer.
			return ((_childrenFSMs != null) && _childrenFSMs[fsmIndex].TryTransitionToState(transitionId));
		}

		public void AddChildFsm(FiniteStateMachine fsm)
		{
			if(_childrenFSMs == null) 
			{
				_childrenFSMs = new List<FiniteStateMachine>();
			}
			
			// Check for loop
			foreach(FiniteStateMachine childFsm in _childrenFSMs) 
			{
				// Throws if the incoming machine already has one of the existing children
				// somewhere below it.
				if(fsm.ContainsChildFsm(childFsm, true))
				{
					throw new FsmLoopException("Trying to add a FSM to one of its children FSM.");
				}
			}
			
			if(!_childrenFSMs.Contains(fsm))
			{
				_childrenFSMs.Add(fsm);
				// The event's add accessor removes before adding, so this handler is subscribed
				// once per child.
				fsm.FsmStopped += OnChildFsmStopped;
			} 
			else 
			{
				Drasario.Common.Logger.LogError(this.GetType().Name, $"You have already added this FSM as a child : {fsm}");
			}
		}

		public bool ContainsChildFsm(FiniteStateMachine fsm, bool recursive)
		{
			if(_childrenFSMs == null) return false;
			foreach(FiniteStateMachine childFsm in _childrenFSMs) 
			{
				if(childFsm == fsm)
				{
					return true;
				}
				else if(recursive && childFsm.ContainsChildFsm(fsm, recursive))
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Runs after a child's Stop has cleared its running flag, so that child already counts as
		/// not running. It reacts only while the parent machine runs and this state is active, so
		/// stops caused by this state's own exit or by the parent's Stop are ignored.
		/// </summary>
		private void OnChildFsmStopped(FiniteStateMachine stoppedFSM)
		{
			if(ParentFsm != null && ParentFsm.IsRunning) 
			{
				if(IsActive)
				{
					bool allChildrenAreStopped = true;
					foreach(FiniteStateMachine fsm in _childrenFSMs) 
					{
						if(fsm.IsRunning)
						{
							allChildrenAreStopped = false;
							break;
						}
					}
					
					if(allChildrenAreStopped)
					{
						if(_childrenFsmStoppedEvent != null)
						{
							_childrenFsmStoppedEvent(this);
						}
						
						RequestStateEnd();
					}
				}
			}
		}
		
		/// <summary>
		/// Searches the child machines in list order and returns the first match; with recursive
		/// set, each child also descends into its own hierarchical states.
		/// </summary>
		public bool TryGetFirstState<T>(out T state, bool recursive = false) where T : IFSMState
		{
			if(_childrenFSMs == null) 
			{
				state = default(T);
				return false;
			}
			
			foreach(FiniteStateMachine fsm in _childrenFSMs)
			{
				T s;
				if(fsm.TryGetFirstState(out s, recursive))
				{
					state = s;
					return true;
				}
			}
			state = default (T);
			return false;
		}
	}
}
