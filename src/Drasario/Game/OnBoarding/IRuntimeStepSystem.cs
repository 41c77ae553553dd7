/*
 * Onboarding step system exposing container save data, unlock state, the playable step and an
 * eligible forced sequence. It refreshes and plays steps, force-finishes the container, and
 * signals sequence end, availability changes and context triggers.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;

namespace Drasario.Game.OnBoarding
{
	public interface IRuntimeStepSystem : IDeletable
	{
        event Action StepSequenceFinished;
        event Action<List<UniqueId>, bool> StepsAvailabilityChanged;
        event Action<IRuntimeStepSystem, RuntimeStep> ContextTriggerCalled;
        
		void RefreshRuntimeSteps();
		OnBoardingContainerSaveData ContainerSaveData { get; }
		List<UniqueId> ForceFinishContainer();
		bool IsUnlocked();
		RuntimeStep GetPlayableRuntimeStep();
		ForcedSequenceSystem GetEligibleForcedSequenceSystem();
		void PlayStep(RuntimeStep runtimeStep);
	}
}
