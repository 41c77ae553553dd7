/*
 * Condition that passes once the linked onboarding container is finished, by asking the scene's
 * onboarding manager for that container's saved state.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Game.OnBoarding
{
    [MenuPath("OnBoarding/[OnBoarding] Container Finished")]
    public class OnBoardingContainerFinishedCondition : ICondition
    {
        [DtdSerializeField]
        [UniqueIdLinker(typeof(OnBoardingContainer))]
        private UniqueId _containerUniqueId = UniqueId.Invalid;

        public override bool Evaluate()
        {
            var state = BaseSceneSingleton<IOnBoardingManager, SingletonNotAutoCreatable>.Instance.TryGetContainerState(_containerUniqueId);
            // When the manager returns no state for this id, the condition counts as met.
            if (state == null)
                return true;
            return state == OnBoardingContainerSaveData.ContainerState.Finished;
        }

    }
}
