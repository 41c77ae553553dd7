/*
 * Base for a container's runtime step system. It builds runtime steps, listens to their context
 * triggers while the container is unlocked, and plays a chosen step. From the step's outcome it
 * decides whether the step is validated, waits on a restart trigger, or becomes available again.
 * Results go out through StepsAvailabilityChanged with the affected step ids and a flag, and the
 * end of each played step through StepSequenceFinished. Subclasses supply step selection,
 * refreshing and force-finishing.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;

namespace Drasario.Game.OnBoarding
{
	public abstract class IGenericRuntimeStepSystem<t_stepSystem> : IRuntimeStepSystem, IDeletable where t_stepSystem : IStepSystem
	{
		// -----------------------------------------------
		private t_stepSystem _stepSystem;

		private OnBoardingContainer _container;

		private OnBoardingContainerSaveData _containerSaveData;

		public t_stepSystem StepSystem => _stepSystem;

		public OnBoardingContainerSaveData ContainerSaveData => _containerSaveData;

		// -----------------------------------------------
		private Action                              _stepSequenceFinishedEvent;
		private Action<List<UniqueId>, bool>        _stepsAvailabilityChangedEvent;
		private Action<IRuntimeStepSystem, RuntimeStep> _contextTriggerCalledEvent;

		public event Action StepSequenceFinished
		{
			add
			{
				_stepSequenceFinishedEvent -= value;
				_stepSequenceFinishedEvent += value;
			}
			remove => _stepSequenceFinishedEvent -= value;
		}

		// [ValidatedStepsIds] [ShouldRefreshState]
		public event Action<List<UniqueId>, bool> StepsAvailabilityChanged
		{
			add
			{
				_stepsAvailabilityChangedEvent -= value;
				_stepsAvailabilityChangedEvent += value;
			}
			remove => _stepsAvailabilityChangedEvent -= value;
		}

		// Call by Eval Context
		// [IRuntimeStepSystem] [RuntimeStep]
		public event Action<IRuntimeStepSystem, RuntimeStep> ContextTriggerCalled
		{
			add
			{
				_contextTriggerCalledEvent -= value;
				_contextTriggerCalledEvent += value;
			}
			remove => _contextTriggerCalledEvent -= value;
		}

		// -----------------------------------------------
		public IGenericRuntimeStepSystem(t_stepSystem stepSystem, OnBoardingContainer container, OnBoardingContainerSaveData containerSaveData)
		{
			_stepSystem      = stepSystem;
			_container       = container;
			_containerSaveData = containerSaveData;
		}

		public virtual void Delete()
		{
			_stepSequenceFinishedEvent = null;
			_stepsAvailabilityChangedEvent = null;
			_contextTriggerCalledEvent = null;

			_stepSystem = null;
			_container  = null;
			_containerSaveData = null;
		}

		public abstract void RefreshRuntimeSteps();
		public abstract List<UniqueId> ForceFinishContainer();

		// -----------------------------------------------
		protected void OnStepSequenceFinished(RuntimeStep runtimeStep)
		{
			// Detaches from the finished step before deciding what happens to it, since
			// OnStepValidated may delete it.
			runtimeStep.SequenceFinishedEvent -= OnStepSequenceFinished;
			runtimeStep.ForceFinishedContainer -= OnForceFinishedContainer;

			_stepSequenceFinishedEvent?.Invoke();

			// A step without a validation condition counts as validated. Otherwise, if no restart
			// trigger is configured, the step is made available again immediately. If one was
			// plugged, the step waits until that trigger calls OnStepCanRestart, and availability
			// is reported with false in the meantime.
			if (runtimeStep.Step.EvaluateStepValidationCondition())
			{
				OnStepValidated(runtimeStep);
			}
			else if (!runtimeStep.TryPlugRestartRuntimeContextTrigger(OnStepCanRestart))
			{
				OnStepCanRestart(runtimeStep);
			}
			else
			{
				_stepsAvailabilityChangedEvent?.Invoke(new List<UniqueId> { runtimeStep.Step.UniqueId }, false);
			}
		}

		protected virtual void OnForceFinishedContainer()
		{
			// The subclass ends the container and returns the ids to report. The flag is true, as
			// it is for a validation.
			List<UniqueId> lastPlayedStep = ForceFinishContainer();

			_stepSequenceFinishedEvent?.Invoke();
			_stepsAvailabilityChangedEvent?.Invoke(lastPlayedStep, true);
		}

		protected virtual void OnStepValidated(RuntimeStep runtimeStep)
		{
			if (runtimeStep != null)
			{
				UniqueId stepId = runtimeStep.Step.UniqueId;

				// The id is read before Delete because Delete clears the step reference.
				runtimeStep.Delete();

				_stepsAvailabilityChangedEvent?.Invoke(new List<UniqueId>{stepId}, true);
			}
			else
			{
				IDrasarioLogger.LogError<GameTags.OnBoarding>("OnStepValidated : runtimeStep is Null");

				_stepsAvailabilityChangedEvent?.Invoke(new List<UniqueId>(), false);
			}
		}

		private void OnStepCanRestart(RuntimeStep runtimeStep)
		{
			if (runtimeStep != null)
			{
				// Replaces the restart trigger with the normal context triggers so the step can be
				// offered again.
				runtimeStep.RemoveRestartRuntimeContextTrigger();

				runtimeStep.PlugTriggerContexts(OnContextTriggerCalled);

				_stepsAvailabilityChangedEvent?.Invoke(new List<UniqueId>{runtimeStep.Step.UniqueId}, false);
			}
			else
			{
				IDrasarioLogger.LogError<GameTags.OnBoarding>("OnStepCanRestart : runtimeStep is Null");

				_stepsAvailabilityChangedEvent?.Invoke(new List<UniqueId>(), false);
			}
		}

		private void OnContextTriggerCalled(RuntimeStep runtimeStep)
		{
			// Triggers from a locked container are ignored.
			if (IsUnlocked())
			{
				_contextTriggerCalledEvent?.Invoke(this, runtimeStep);
			}
		}

		// -----------------------------------------------
		protected RuntimeStep ConstructRuntimeStepAndPlugTriggers(Step step)
		{
			RuntimeStep runtimeStep = step.ConstructRuntime();

			// New runtime steps start listening to their context triggers right away.
			runtimeStep.PlugTriggerContexts(OnContextTriggerCalled);

			return runtimeStep;
		}

		// -----------------------------------------------    
		public abstract ForcedSequenceSystem GetEligibleForcedSequenceSystem();
		public abstract RuntimeStep          GetPlayableRuntimeStep();

		public bool IsUnlocked()
		{
			return _container != null && _container.EvaluateUnlockCondition();
		}

		protected bool IsStateFinishedOrInvalid()
		{
			// Missing save data is treated the same as a finished container.
			return _containerSaveData == null || _containerSaveData.State == OnBoardingContainerSaveData.ContainerState.Finished;
		}

		public void PlayStep(RuntimeStep runtimeStep)
		{
			// Requires non-null save data. Context triggers are unplugged so they cannot fire
			// while the step plays; OnStepCanRestart plugs them back in.
			_containerSaveData.SetStateOnGoing();

			runtimeStep.UnplugTriggerContext();

			runtimeStep.SequenceFinishedEvent  += OnStepSequenceFinished;
			runtimeStep.ForceFinishedContainer += OnForceFinishedContainer;
			runtimeStep.PlaySequences();
		}

		protected bool IsForcedSequenceSystemCanLoad(ForcedSequenceSystem forcedSequenceSystem)
		{
			// Loading needs a forced game-mode context and a load condition that is absent or
			// passes.
			return forcedSequenceSystem != null &&
						forcedSequenceSystem.ForcedGameModeContext != null &&
						forcedSequenceSystem.AllowForceLoad();
		}
	}
}
