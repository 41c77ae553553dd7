/*
 * Test time-gap module that reports the hero's total race time in seconds as the gap and always
 * reports success.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Race;

namespace Drasario.GCU3.UI
{
    public class TestCheckpointARTimeGapModule : ICheckpointARTimeGapModule
    {
        
        public TestCheckpointARTimeGapModule(IGameMode gameMode, ICheckpointARTimeGapParameters parameters) : base(gameMode, parameters)
        {
        }

        protected override bool TryGetTimeGap(out float timeGap)
        {
            timeGap = GCU3RaceModeHelpers.TryRetrieveHero().Progression.TotalTimeInSeconds;
            
            return true;
        }

    }
}
