using System.Collections.Generic;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.Game.OnBoarding;
using Drasario.Player;
using TMPro;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The story past chapter 1, each path played from its input file on the save that the file before leaves (career.txt
    /// then career-race.txt first): story-chapter2.txt (its optional race), story-travel.txt (Japan's shop and back),
    /// story-japan-race.txt then story-onboarding.txt and story-career.txt (the shopless chapter and its tutorial, to the
    /// book's end), story-infinite.txt (the infinite chapter); what each saved found again on the next run.
    /// </summary>
    [Collection("Engine")]
    public class StoryTests
    {
        private static string s_Chapter2Save, s_TravelSave, s_EndSave;

        /// <summary>"Next chapter" (its title) to chapter 2, whose race selection lists its mandatory race and its optional one;
        /// the optional race is run, rewarded and completed (its end the free race end menu), then the mandatory one; kept.</summary>
        [Fact]
        public void ChapterTwosOptionalRaceIsRunRewardedCompletedAndKept() => Chapter2Save();

        private static string Chapter2Save()
        {
            if (s_Chapter2Save != null) return s_Chapter2Save;
            using var run = new TitleScreenRun(save: CareerTests.RaceSave());
            var lists = new HashSet<string>();
            run.Play("story-chapter2.txt", () => lists.Add(RaceList(run)));
            Assert.Contains(lists, list => list.StartsWith("Next chapter, ")); // beside chapter 1's race done
            Assert.Contains("France Cup, Sunday Sprint", lists);
            Assert.Contains("FreeRaceEndMenu", run.Contexts); // the optional event's end, after its rewards
            Assert.Equal(15000 + 2000 + 6000, GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet.Currencies[0].Credits);
            Assert.Empty(run.Exceptions);
            run.NextRun();
            Assert.True(Completed(StoryData.OptionalEvent) && Completed(StoryData.NextChapterEvent));
            return s_Chapter2Save = run.KeepSave();
        }

        /// <summary>Chapter 3 (France's shop its main, Japan's its extra): France's race selection lists travel and not the race
        /// in Japan; travel loads Japan's shop, whose race selection lists the race; travel leads back. The next run keeps the
        /// chapter and the country last visited.</summary>
        [Fact]
        public void TheThirdChapterTravelsToJapansShopWhichListsItsRaceAndBack() => TravelSave();

        private static string TravelSave()
        {
            if (s_TravelSave != null) return s_TravelSave;
            using var run = new TitleScreenRun(save: Chapter2Save());
            var lists = new HashSet<string>();
            run.Play("story-travel.txt", () => lists.Add(Country() + ": " + RaceList(run)));
            Assert.Contains($"{CountryData.France}: Travel / Next chapter", lists);
            Assert.Contains($"{CountryData.Japan}: Travel / Next chapter, Circuit du Japon", lists);
            Assert.Equal(CountryData.France, Country());
            Assert.Empty(run.Exceptions);
            run.NextRun();
            Assert.Equal(StoryData.TravelChapter, (int)CurrentChapter());
            Assert.Equal(CountryData.France, (int)GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>().StoryProgressionSaveData.LastVisitedCountryUid);
            return s_TravelSave = run.KeepSave();
        }

        /// <summary>The race in Japan won, "Next chapter" to chapter 4 (no shop), whose first race starts at once; the tutorial's
        /// dialogue, cinematic, driving assistance wizard and instructions each shown and closed; the race's end through the
        /// onboarding post-race handler (rewards, the event completed, the next race); the next run's CAREER starts that race,
        /// run to its end: the book done, the story in its infinite chapter, the tutorial finished.</summary>
        [Fact]
        public void TheShoplessChaptersRacesAndTutorialRunThroughTheOnBoardingPostRaceHandler() => EndSave();

        private static string EndSave()
        {
            if (s_EndSave != null) return s_EndSave;
            string save;
            using (var run = new TitleScreenRun(save: TravelSave()))
            {
                run.Play("story-japan-race.txt");
                Assert.True(Completed(StoryData.JapanEvent));
                run.NextRun();
                run.Play("story-onboarding.txt");
                foreach (string menu in new[] { "FullscreenDialogueMenu", "CinematicsMenu", "AssistanceWizardMenu", "RaceRewardMenu", "InstructionsMenu" })
                    Assert.Contains(menu, run.Contexts);
                Assert.True(Completed(StoryData.ShoplessEvent));
                Assert.IsType<ClassicRaceMode>(Drasario.Core.Game.GameModeManager.Instance.CurrentGameMode); // the chapter's next race
                Assert.Empty(run.Exceptions);
                save = run.KeepSave(); // the run ends in that race, as the player's does
            }
            using var next = new TitleScreenRun(save: save);
            next.Play("story-career.txt");
            Assert.True(Completed(StoryData.ShoplessNextEvent));
            Assert.Equal(StoryData.InfiniteChapter, (int)CurrentChapter());
            Assert.Equal(OnBoardingContainerSaveData.ContainerState.Finished, GCU3SaveStrategy.Instance.GetModule<GCU3OnBoardingSaveModule>().SaveData
                .GetContainerSaveDataById(OnBoardingData.Container.GetHashCode()).State);
            Assert.Empty(next.Exceptions);
            return s_EndSave = next.KeepSave();
        }

        /// <summary>Past the last chapter, CAREER goes on in the infinite chapter (its shop, its race listed and chosen), with no
        /// exception, again on the next run.</summary>
        [Fact]
        public void PastTheLastChapterTheCareerGoesOnInTheInfiniteChapter()
        {
            using var run = new TitleScreenRun(save: EndSave());
            for (int i = 0; i < 2; i++)
            {
                if (i > 0) run.NextRun();
                var lists = new HashSet<string>();
                run.Play("story-infinite.txt", () => lists.Add(RaceList(run)));
                Assert.Contains("Open Sprint", lists);
                Assert.Contains("VehicleSelectionMenu", run.Contexts);
                Assert.NotNull(run.Focused<FreeRoamMenu>());
                Assert.Equal(StoryData.InfiniteChapter, (int)CurrentChapter());
                Assert.Empty(run.Exceptions);
            }
        }

        /// <summary>The titles that the focused race selection lists ("" when none is focused).</summary>
        private static string RaceList(TitleScreenRun run)
        {
            var menu = run.Focused<RaceSelectionMenu>();
            var titles = new List<string>();
            if (menu != null)
                foreach (TMP_Text text in menu.GetComponentsInChildren<TMP_Text>())
                    if (text.name == "titleLocalizedText" && text.text != "") titles.Add(text.text);
            return string.Join(", ", titles);
        }

        /// <summary>The country of the shop that the game mode holds (0 outside a shop).</summary>
        private static int Country() => Drasario.Core.Game.GameModeManager.Instance.CurrentGameMode?.Data is
            Drasario.GCU3.Game.PerformanceShop.PerformanceShopGameModeData shop ? (int)shop.CountryId : 0;

        private static bool Completed(int eventId) => GCU3StoryProgressionHelper.TryIsEventCompleted((Drasario.Core.UniqueId)eventId, out bool completed) && completed;

        private static Drasario.Core.UniqueId CurrentChapter()
        {
            Drasario.Core.UniqueId book = GCU3StoryProgressionHelper.GetMainBookUniqueId();
            Assert.True(GCU3StoryProgressionHelper.TryGetCurrentChapterDescription(in book, out var chapter));
            return chapter.UniqueId;
        }
    }
}
