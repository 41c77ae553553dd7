/*
 * Leads from the car dealer into the performance shop through an AR cursor button. On enable it
 * reads the current chapter of the main story book and hides itself when that chapter names no
 * main performance shop country. On click it fires the inherited click event, then resolves the
 * country again from the car dealer game mode and starts the performance shop there, or hides
 * itself if none is found.
 */
using Drasario.Common;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Game.PerformanceShop;

namespace Drasario.GCU3.UI
{
    using Core;
    public sealed class CarDealerExitCursorNavigatorButtonAR : CursorNavigatorButtonAR
    {
        private UniqueId _performanceShopCountryUid = UniqueId.Invalid;

        private void OnEnable()
        {
            UniqueId mainBookUniqueId = GCU3StoryProgressionHelper.GetMainBookUniqueId();
            // A missing current chapter is treated as a broken story state, so enabling throws
            // instead of just hiding the button.
            if(!GCU3StoryProgressionHelper.TryGetCurrentChapterDescription(in mainBookUniqueId, out var chapterDescription))
                throw new System.Exception($"Couldn't find current chapter in the story.");

            if (chapterDescription.ChapterPerformanceShopAvailability == null || !chapterDescription.ChapterPerformanceShopAvailability.TryGetMainPerformanceShopCountryUid(out _performanceShopCountryUid))
            {
                IDrasarioLogger.LogWarning<GCU3Tags.CarDealer>("Couldn't retrieve performance shop availability in car dealer.");
                gameObject.SetActive(false);
            }
        }

        public override void Click()
        {
            base.Click();

            if (!GCU3StoryProgressionHelper.TryGetPerformanceShopCountryIdFromCarDealerGameMode(out _performanceShopCountryUid))
            {
                IDrasarioLogger.LogWarning<GCU3Tags.CarDealer>("Performance shop not available in current country.");
                gameObject.SetActive(false);
                return;
            }

            PerformanceShopStarterHelper.StartGameMode(in _performanceShopCountryUid);
        }
    }
}
