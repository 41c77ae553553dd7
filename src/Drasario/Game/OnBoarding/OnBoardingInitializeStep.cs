/*
 * Boot step that initializes the scene's onboarding manager singleton if one exists. Otherwise it
 * logs an error, and the step still completes without throwing.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Boot;

namespace Drasario.Game.OnBoarding
{
    public class OnBoardingInitializeStep : IBootStep
    {
        //==============================================================================================
        public OnBoardingInitializeStep() : base("OnBoarding Initialize Game", false)
        {
        }

        //==============================================================================================
        protected override async Task InternalProcess()
        {
            // The instance is read twice, once for the check and once for the call.
            if (BaseSceneSingleton<IOnBoardingManager, SingletonNotAutoCreatable>.Instance != null)
            {
                BaseSceneSingleton<IOnBoardingManager, SingletonNotAutoCreatable>.Instance.Initialize();

                return;
            }

            // Reached only when no manager instance exists.
            Logger.LogError(GetType().Name, "There is no OnBoardingManager in the RootScene.");
        }
    }
}
