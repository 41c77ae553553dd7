/*
 * Base for runtime sequences built from a t_sequence definition. Subclasses either override Start
 * to drive themselves, or supply an ordered list of Action steps and walk it with StartSequence,
 * PlayNextAction and JumpToAction. The current action is tracked by delegate equality, and
 * stepping past the last action raises Finished. Owners learn of completion through Finished, and
 * of a request to end the whole container through ForceFinishedContainer.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.Game.OnBoarding
{
	public abstract class IGenericRuntimeSequence<t_sequence> : IRuntimeSequence, IDeletable where t_sequence : ISequence
	{
		// -----------------------------------------------
		private t_sequence _sequence;

		public t_sequence Sequence => _sequence;

		// -----------------------------------------------
		private Action _currentAction;

		private List<Action> _actionSequenceList;

		private Action _finishedEvent;

		public event Action Finished
		{
			// Removing before adding keeps one subscription per delegate, so subscribing the same
			// handler twice still calls it only once.
			add
			{
				_finishedEvent -= value;
				_finishedEvent += value;
			}
			remove => _finishedEvent -= value;
		}

		private Action _forceFinishedContainer;

		public event Action ForceFinishedContainer
		{
			add
			{
				_forceFinishedContainer -= value;
				_forceFinishedContainer += value;
			}
			remove => _forceFinishedContainer -= value;
		}

		// -----------------------------------------------
		public IGenericRuntimeSequence(t_sequence sequence)
		{
			_sequence = sequence;
		}

		// -----------------------------------------------
		public virtual void Delete()
		{
			_sequence             = default;
			_currentAction        = null;
			_finishedEvent        = null;
			_forceFinishedContainer = null;

			if (_actionSequenceList != null)
			{
				_actionSequenceList.Clear();
				_actionSequenceList = null;
			}
		}

		public virtual void Start()
		{

		}

		public virtual void Update()
		{

		}

		public bool IsSequenceStarted()
		{
			return _currentAction != null;
		}

		/// <summary>
		/// Subclasses return the ordered actions here. StartSequence calls this only while no list
		/// has been built yet, and reuses the list on later starts.
		/// </summary>
		protected virtual List<Action> ConstructSequence()
		{
			return null;
		}

		// -----------------------------------------------
		protected void StartSequence()
		{
			if (_actionSequenceList == null)
			{
				_actionSequenceList = ConstructSequence();
			}

			// A missing or empty list logs an error and returns without raising Finished.
			if (_actionSequenceList == null || _actionSequenceList.Count <= 0)
			{
				Logger.LogError(GetType().Name, "StartSequence : No Sequence");
				return;
			}

			_currentAction = _actionSequenceList[0];

			if (_currentAction == null)
			{
				Logger.LogError(GetType().Name, "StartSequence : First action null");
				return;
			}

			PlayAction(_currentAction);
		}

		protected void JumpToAction(Action actionFunction)
		{
			if (actionFunction == null)
			{
				Logger.LogError(GetType().Name, "JumpToAction : function null");
				return;
			}

			// Only actions in the current list may be jumped to. Afterwards, PlayNextAction
			// continues from the position of the jumped-to action.
			if (!IsActionExist(actionFunction))
			{
				Logger.LogError(GetType().Name, "JumpToAction : function not in sequence");
				return;
			}

			_currentAction = actionFunction;

			PlayAction(_currentAction);
		}

		protected void PlayNextAction()
		{
			// When there is no next action, the current action becomes null and Finished is
			// raised.
			_currentAction = GetNextAction();

			if (_currentAction == null)
			{
				SendFinishEvent();
				return;
			}

			PlayAction(_currentAction);
		}

		protected void SendFinishEvent()
		{
			if (_finishedEvent != null)
			{
				_finishedEvent();
			}
		}

		protected void SendForceFinishContainerEvent()
		{
			if (_forceFinishedContainer != null)
			{
				_forceFinishedContainer?.Invoke();
			}
		}

		// -----------------------------------------------
		private bool IsActionExist(Action action)
		{
			if (_actionSequenceList == null)
			{
				return false;
			}

			int actionCount = _actionSequenceList.Count;
			for (int i = 0; i < actionCount; ++i)
			{
				if (action == _actionSequenceList[i])
				{
					return true;
				}
			}

			return false;
		}

		private void PlayAction(Action action)
		{
			action();
		}

		private Action GetNextAction()
		{
			if (_actionSequenceList == null)
			{
				return null;
			}

			int actionCount = _actionSequenceList.Count;

			if (_currentAction == null && actionCount > 0)
			{
				return _actionSequenceList[0];
			}

			// For actions [A, B, C] with B current, the scan matches index 1 and returns C. With C
			// current it returns null. If a delegate occurs twice, the first occurrence is always
			// the one matched.
			for (int i = 0; i < actionCount; ++i)
			{
				Action actionTemp = _actionSequenceList[i];

				if (_currentAction == actionTemp)
				{
					if (i + 1 >= actionCount)
					{
						return null;
					}

					return _actionSequenceList[i + 1];
				}
			}

			return null;
		}
	}
}
