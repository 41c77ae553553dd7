/*
 * Runs one onboarding step at play time. On construction it builds runtime context triggers from
 * the step's waited sequence system, and owners plug a callback into them to learn when the step
 * may start. PlaySequences then builds the sequence list from the step's sequence system and plays
 * each sequence in turn. It advances when one raises Finished and raises SequenceFinishedEvent
 * once the list is used up. A sequence that asks to force-finish the container stops the chain,
 * and the request is relayed through ForceFinishedContainer.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.Game.OnBoarding
{
	public sealed class RuntimeStep : IDeletable
	{
		// -----------------------------------------------
		private Step _step;

		public Step Step => _step;

		// -----------------------------------------------
		private IRuntimeSequence _currentRuntimeSequence;

		private List<IRuntimeContextTrigger> _runtimeContextTriggersList;

		/// <summary>
		/// Stays -1 until PlaySequences sets it to 0, then counts up through _sequenceList.
		/// </summary>
		private int _currentSequenceIndex = -1;

		private List<ISequence> _sequenceList;

		private IRuntimeContextTrigger _restartRuntimeContextTrigger;

		private Action<RuntimeStep> _sequenceFinishedEvent;

		private Action _forceFinishedContainer;

		public event Action<RuntimeStep> SequenceFinishedEvent
		{
			add
			{
				_sequenceFinishedEvent -= value;
				_sequenceFinishedEvent += value;
			}
			remove => _sequenceFinishedEvent -= value;
		}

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
		public RuntimeStep(Step step)
		{
			_step = step;

			// A step without a waited sequence system gets an empty trigger list.
			_runtimeContextTriggersList = ConstructRuntimeContextTriggersList(_step);
		}

		// -----------------------------------------------
		private void OnSequenceFinished()
		{
			// The finished sequence is deleted before the next one is built, so at most one
			// runtime sequence exists at a time.
			UnplugCurrentSequence();

			_currentSequenceIndex++;
			PlayCurrentSequence();
		}

		private void OnForceFinishedContainer()
		{
			// The remaining sequences are not played, and the index stays where it was.
			UnplugCurrentSequence();

			_forceFinishedContainer?.Invoke();
		}

		// -----------------------------------------------
		/// <summary>
		/// Plug contexts needed to play the steps
		/// </summary>
		public void PlugTriggerContexts(Action<RuntimeStep> callback)
		{
			int triggerContextCount = _runtimeContextTriggersList.Count;
			for (int i = 0; i < triggerContextCount; ++i)
			{
				IRuntimeContextTrigger item = _runtimeContextTriggersList[i];
				item?.PlugCallbackAndEvents(callback, this);
			}
		}

		public void UnplugTriggerContext()
		{
			if (_runtimeContextTriggersList != null)
			{
				int triggerContextCount = _runtimeContextTriggersList.Count;
				for (int i = 0; i < triggerContextCount; ++i)
				{
					IRuntimeContextTrigger item = _runtimeContextTriggersList[i];
					item?.UnplugCallbackAndEvents();
				}
			}
		}

		public void PlaySequences()
		{
			// The forced sequence system is preferred over the waited one. A waited system yields
			// the sequences of its first matching context, or an empty list, in which case
			// SequenceFinishedEvent fires at once.
			_sequenceList = _step.GetSequenceSystem().ConstructSequenceList();

			_currentSequenceIndex = 0;
			PlayCurrentSequence();
		}

		/// <summary>
		/// Plug a specific context trigger used to restart the step (called when the step is finished but the containing condition is not validated again)
		/// </summary>
		/// <param name="callback"> call OnStepCanRestart if succeed </param>
		/// <returns> true if able to plug a context (step has a restart context) </returns>
		public bool TryPlugRestartRuntimeContextTrigger(Action<RuntimeStep> callback)
		{
			if (_restartRuntimeContextTrigger != null)
			{
				Logger.LogError(GetType().Name, "TryPlugRestartRuntimeContextTrigger : already have on, delete old");
				// Only one restart trigger is kept, so an existing one is deleted before a new one
				// is built.
				_restartRuntimeContextTrigger.Delete();
				_restartRuntimeContextTrigger = null;
			}

			_restartRuntimeContextTrigger = _step.ConstructRestartRuntimeContextTriggerIfNeeded();
			if (_restartRuntimeContextTrigger == null)
			{
				return false;
			}

			_restartRuntimeContextTrigger.PlugCallbackAndEvents(callback, this);
			return true;
		}

		public bool HasActiveRestartContextTrigger()
		{
			return _restartRuntimeContextTrigger != null;
		}

		public void RemoveRestartRuntimeContextTrigger()
		{
			if (_restartRuntimeContextTrigger != null)
			{
				_restartRuntimeContextTrigger.Delete();
				_restartRuntimeContextTrigger = null;
			}
		}

		// -----------------------------------------------
		public void Delete()
		{
			_step                 = null;
			_sequenceFinishedEvent = null;
			_forceFinishedContainer = null;

			UnplugCurrentSequence();

			if (_sequenceList != null)
			{
				_sequenceList.Clear();
				_sequenceList = null;
			}

			// Triggers are unplugged before the list is deleted.
			RemoveRestartRuntimeContextTrigger();
			UnplugTriggerContext();

			IDeletableHelper.DeleteList(_runtimeContextTriggersList);
		}

		public void Update()
		{
			if (_currentRuntimeSequence != null)
			{
				_currentRuntimeSequence.Update();
			}
		}

		// -----------------------------------------------
		private void PlayCurrentSequence()
		{
			if (CanPlaySequence(_currentSequenceIndex))
			{
				// Handlers are attached before Start because a sequence may finish inside Start,
				// as EmptyRuntimeSequence does. Each such synchronous finish re-enters
				// OnSequenceFinished and advances again.
				_currentRuntimeSequence = _sequenceList[_currentSequenceIndex].ConstructRuntime();

				_currentRuntimeSequence.Finished                += OnSequenceFinished;
				_currentRuntimeSequence.ForceFinishedContainer += OnForceFinishedContainer;

				_currentRuntimeSequence.Start();
			}
			else
			{
				// Past the last sequence, or with no sequences at all, the step reports its end.
				// For example, with 2 sequences, index 2 fails the check and the event fires.
				if (_sequenceFinishedEvent != null)
				{
					_sequenceFinishedEvent(this);
				}
			}
		}

		private bool CanPlaySequence(int index)
		{
			if (_sequenceList == null)
			{
				return false;
			}

			int sequenceCount = _sequenceList.Count;

			return sequenceCount > 0 && _currentSequenceIndex < sequenceCount;
		}

		private void UnplugCurrentSequence()
		{
			if (_currentRuntimeSequence != null)
			{
				_currentRuntimeSequence.Finished                -= OnSequenceFinished;
				_currentRuntimeSequence.ForceFinishedContainer -= OnForceFinishedContainer;
				_currentRuntimeSequence.Delete();
				_currentRuntimeSequence = null;
			}
		}

		private static List<IRuntimeContextTrigger> ConstructRuntimeContextTriggersList(Step step)
		{
			WaitedSequenceSystem waitedSequenceSystem = step.WaitedSequenceSystem;
			if (waitedSequenceSystem != null)
			{
				return waitedSequenceSystem.ConstructRuntimeContextTriggersList();
			}

			return new List<IRuntimeContextTrigger>();
		}
	}
}
