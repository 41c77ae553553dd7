using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.Game.OnBoarding;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The story's shopless chapter and its tutorial (player/input/story-onboarding.txt), on the save that career.txt then
    /// career-race.txt leave.
    /// </summary>
    [Collection("Engine")]
    public class StoryOnBoardingTests
    {
        /// <summary>"Next chapter" twice leads to chapter 4 (no shop), whose first race starts at once; the tutorial's dialogue,
        /// cinematic, driving assistance wizard and instructions are each shown and closed; the race's end goes through the
        /// onboarding post-race handler (rewards, the event completed, the next race); the next run's CAREER starts that race,
        /// the story and the tutorial's progress kept.</summary>
        [Fact]
        public void TheShoplessChaptersRaceAndTutorialRunThroughTheOnBoardingPostRaceHandler()
        {
            using var run = new TitleScreenRun(save: CareerTests.RaceSave());
            run.Play("story-onboarding.txt");
            foreach (string menu in new[] { "FullscreenDialogueMenu", "CinematicsMenu", "AssistanceWizardMenu", "RaceRewardMenu", "InstructionsMenu" })
                Assert.Contains(menu, run.Contexts);
            Assert.Equal(15000 + Drasario.Player.StoryData.ShoplessCredits, GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet.Currencies[0].Credits);
            Assert.Empty(run.Exceptions);
            run.NextRun();
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            run.RunUntil(() => false, 6);
            run.Key("enter");
            Assert.True(run.RunUntil(() => Drasario.Core.Game.GameModeManager.Instance.CurrentGameMode is ClassicRaceMode, 1500));
            Assert.True(GCU3StoryOnBoardingHelper.IsCorrectStoryEventForGameMode(Drasario.Core.Game.GameModeManager.Instance.CurrentGameMode,
                (Drasario.Core.UniqueId)Drasario.Player.StoryData.ShoplessNextEvent));
            Assert.True(GCU3StoryProgressionHelper.TryIsEventCompleted((Drasario.Core.UniqueId)Drasario.Player.StoryData.ShoplessEvent, out bool completed) && completed);
            Assert.Equal(OnBoardingContainerSaveData.ContainerState.Finished, GCU3SaveStrategy.Instance.GetModule<GCU3OnBoardingSaveModule>().SaveData
                .GetContainerSaveDataById(Drasario.Player.OnBoardingData.Container.GetHashCode()).State);
            Assert.Empty(run.Exceptions);
        }
    }
}
