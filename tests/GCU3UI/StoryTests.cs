using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.Player;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The story past chapter 1, from the save that career.txt then career-race.txt leave: player/input/story-chapter2.txt
    /// ("Next chapter", chapter 2's optional race then its mandatory race, each rewarded and completed, the book's end: its
    /// credits, the title menu), then on the next run player/input/story-infinite.txt (CAREER: the infinite chapter's shop
    /// and race).
    /// </summary>
    [Collection("Engine")]
    public class StoryTests
    {
        [Fact]
        public void ChapterTwosOptionalRaceIsCompletedAndKeptThenTheCareerGoesOnInTheInfiniteChapter()
        {
            using var run = new TitleScreenRun(save: CareerTests.RaceSave());
            run.Play("story-chapter2.txt");
            Assert.Contains("FreeRaceEndMenu", run.Contexts); // the optional event's end, after its rewards
            Assert.Contains("CreditsMenu", run.Contexts); // the book's end, after the mandatory race's rewards
            Assert.NotNull(run.Focused<TitleScreenMenu>());
            Assert.Equal(15000 + 2000 + 6000, GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet.Currencies[0].Credits);
            Assert.True(Completed(StoryData.OptionalEvent) && Completed(StoryData.NextChapterEvent));

            run.NextRun();
            run.Play("story-infinite.txt");
            Assert.True(Completed(StoryData.OptionalEvent));
            Assert.Equal(StoryData.InfiniteChapter, (int)CurrentChapter());
            Assert.Contains("VehicleSelectionMenu", run.Contexts); // the infinite chapter's race, listed and chosen
            Assert.NotNull(run.Focused<FreeRoamMenu>());
            Assert.Empty(run.Exceptions);
        }

        private static bool Completed(int eventId) => GCU3StoryProgressionHelper.TryIsEventCompleted((Drasario.Core.UniqueId)eventId, out bool completed) && completed;

        private static Drasario.Core.UniqueId CurrentChapter()
        {
            Drasario.Core.UniqueId book = GCU3StoryProgressionHelper.GetMainBookUniqueId();
            Assert.True(GCU3StoryProgressionHelper.TryGetCurrentChapterDescription(in book, out var chapter));
            return chapter.UniqueId;
        }
    }
}
