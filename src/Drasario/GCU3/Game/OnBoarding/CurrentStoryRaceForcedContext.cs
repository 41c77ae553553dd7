/*
 * Defines a forced context that any race mode satisfies, and builds its launch info and data from
 * current story progress through the onboarding helper.
 */
namespace Drasario.GCU3.Game.OnBoarding
{
    using Drasario.Common;
    using Drasario.Core.Game;
    using Drasario.Game.OnBoarding;
    using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
    using Drasario.GCU3.Racing;

    [MenuPath("Current Story Race")]
    public class CurrentStoryRaceForcedContext : IForcedGameModeContext
    {
        protected override bool IsGameModeContextCorrect(ref IGameMode currentGameMode)
        {
            // Casting to UnityEngine.Object makes the comparison use Unity's overloaded null
            // check, so a destroyed race mode object counts as absent.
            return (UnityEngine.Object)(currentGameMode as IGCU3RaceMode) != null;
        }
        public override bool TryCreateGameModeInfoAndGameModeData(out GameModeInfo gameModeInfo, out IGameModeData gameModeData)
        {
            GCU3RaceModeData gcu3GameModeData;
            IPostRaceHandler postRaceHandlerForForce = null;
            
            GCU3StoryOnBoardingHelper.TryCreateGameModeInfoAndGameModeData(in postRaceHandlerForForce, out gameModeInfo, out gcu3GameModeData);
            gameModeData = gcu3GameModeData;
           
            // Success is judged by both outputs being non-null, not by the helper's own return
            // value.
            return gameModeInfo != null && gameModeData != null;
        }
    }
}
