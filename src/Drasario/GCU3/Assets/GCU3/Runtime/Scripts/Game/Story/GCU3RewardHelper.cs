using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;

namespace Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story
{
    /// =================================================
    /// Class that holds all methods around progression reward clean ups.
    /// =================================================
    public static class GCU3RewardHelper
    {
        /// <summary> Uid of the main currency. </summary>
        public static readonly UniqueId MAIN_CURRENCY_UNIQUE_ID = (UniqueId)328212; //Credits

        /// =================================================
        /// Try The Get Rewards From Event Unique Id
        /// + Out as a CatalogEventRewards.
        /// Use EnsureRewardCapNotExceeded to make sure the rewards does not exceed limits.
        /// </summary>
        public static bool TryGetRewardsFromEventUniqueId(in UniqueId eventUniqueId, out CatalogEventRewards catalogEventRewards)
        {
            if (!BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<StoryCatalog>().Data.TryGetEventDescription(eventUniqueId, out EventDescription eventDescription))
            {
                catalogEventRewards = null;
                return false;
            }
            catalogEventRewards = eventDescription.Rewards;
            // The catalog rewards are capped before being handed out, so callers get the
            // book-limited amounts, not the raw catalog values.
            EnsureRewardCapNotExceeded(in eventUniqueId, ref catalogEventRewards);
            // The cap pass replaces the object; the result is true only if it is still non-null.
            return catalogEventRewards != null;
        }

        /// =================================================
        /// From a CatalogEventRewards, remove gained amount coming from previous event uid
        /// + from rewards if the reward exceeds the cap.
        /// 1) The save game will be queried to get the actual number of engineers and prototypes of the player.
        /// 2) From the book description of the event uid, the cap for the engineers and prototypes will be collected.
        /// 3) If engineers or prototypes have been won for winning this event, we remove them from cap to check
        ///    for following events.
        /// Then the catalogEventRewards will be updated to make sure to limit the reward prototypes and engineers
        /// to make sure we do not exceed the types caps of the book.
        /// </summary>
        public static void EnsureRewardCapNotExceeded(in UniqueId eventUniqueId, ref CatalogEventRewards catalogEventRewards)
        {
            GCU3StoryProgressionHelper.GetEventAndParentsDescription(eventUniqueId,
                out BookDescription bookDescription, out ChapterDescription _, out EventDescription eventDescription);

            GCU3PlayerSaveModule gcu3PlayerSaveModule = Drasario.Game.Save.SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();

            // Without a save module no cap is applied and the rewards are left exactly as the
            // catalog gives them.
            if (gcu3PlayerSaveModule != null)
            {
                // Remaining prototype room for the book, floored at 0 so an already-exceeded limit
                // never yields a negative cap. Example: limit 10, gained 12 gives 0, gained 7
                // gives 3.
                int currentTotalPrototypesForCap = System.Math.Max(bookDescription.PrototypeGainLimit - gcu3PlayerSaveModule.PlayerSaveData.Wallet.TotalPrototypeGainedAmount, 0);
                // Remaining engineer room counts engineers currently owned, not engineers ever
                // gained, so the cap is measured against the owned total.
                int currentEngineersForCap = System.Math.Max(bookDescription.EngineerGainLimit - gcu3PlayerSaveModule.PlayerSaveData.OwnedEngineers.OwnedEngineers.Count, 0);

                // The completion flag decides whether the first-time completion reward is capped
                // at all; the returned success value is not checked, so a failed lookup leaves the
                // flag at its out value.
                GCU3StoryProgressionHelper.TryIsEventCompleted(in eventUniqueId, out bool isEventCompleted);

                // Prototypes are capped before engineers; both passes rebuild catalogEventRewards,
                // so the engineer pass sees the already-capped prototype rewards.
                EnsureCurrencyCapNotExceeded(BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<CurrencyTypeDataMapper>().PrototypeUid,
                    currentTotalPrototypesForCap, ref catalogEventRewards, isEventCompleted);

                EnsureEngineerCapNotExceeded(currentEngineersForCap, ref catalogEventRewards, isEventCompleted);
            }
        }

        /// <summary>
        /// Return a list of all rewards possible per event (if all positions / objectives are completed for the first time).
        /// </summary>
        public static void ComputeMaxRewards(in CatalogEventRewards catalogEventRewards, out List<IReward> maxRewardsList)
        {
            var catalogRewardsList = new List<IReward>();
            if(catalogEventRewards.FirstPositionReward != null)
            {
                catalogRewardsList.Add(catalogEventRewards.FirstPositionReward);
            }

            if (catalogEventRewards.ObjectiveCompletionReward != null)
            {
                catalogRewardsList.Add(catalogEventRewards.ObjectiveCompletionReward);
            }

            SplitRewards(catalogRewardsList, out maxRewardsList);
        }

        /// <summary>
        /// Return a list of all the rewards possible per event guaranteed to be gained only once per save.
        /// </summary>
        public static void ComputeUniqueRewards(in CatalogEventRewards catalogEventRewards, out List<IReward> maxRewardsList)
        {
            var catalogRewardsList = new List<IReward>();

            if (catalogEventRewards.FirstTimeCompletionReward != null)
            {
                catalogRewardsList.Add(catalogEventRewards.FirstTimeCompletionReward);
            }

            SplitRewards(catalogRewardsList, out maxRewardsList);
        }

        /// <summary>
        /// Split the rewards into their core parts.
        /// A list of rewards can contains already another list of rewards.
        /// Has we want to check the content of the rewards, we need to spli them first.
        /// </summary>
        public static void SplitRewards(in IReadOnlyList<IReward> rewardsList, out List<IReward> splitedRewardsList)
        {
            var host = new List<IReward>();
            // Recurses into nested ListReward entries so the result is flat and holds no
            // ListReward; order follows the input, nested items in place of their list.
            for (int i = 0, c = rewardsList.Count; i < c; ++i)
            {
                IReward reward = rewardsList[i];
                if (reward is ListReward listReward)
                {
                    SplitRewards(listReward.Rewards, out List<IReward> list);
                    host.AddRange(list);
                }
                else
                {
                    host.Add(reward);
                }
            }
            splitedRewardsList = host;
        }

        /// <summary>
        /// Extract and remove All main currency rewards from the input reward list and return it split into another list.
        /// </summary>
        public static void ExtractMainCurrencyRewards(ref List<IReward> rewardsList, out IReadOnlyList<CurrencyReward> creditRewardsList)
        {
            var host = new List<CurrencyReward>();
            // Iterates backwards so RemoveAt(i) does not shift the entries still to visit.
            for (int i = rewardsList.Count - 1; i >= 0; --i)
            {
                IReward reward = rewardsList[i];

                if (reward is CurrencyReward currencyReward && currencyReward.Currency.CurrencyTypeId == MAIN_CURRENCY_UNIQUE_ID)
                {
                    host.Add(currencyReward);
                    rewardsList.RemoveAt(i);
                    continue;
                }

                if (reward is not ListReward listReward)
                {
                    continue;
                }

                // The nested list is copied so the original ListReward is not altered; a new
                // ListReward replaces it only when something was extracted.
                var tmpRewardsList = new List<IReward>();
                tmpRewardsList.AddRange(listReward.Rewards);

                ExtractMainCurrencyRewards(ref tmpRewardsList, out IReadOnlyList<CurrencyReward> currencyRewardList);

                // A nested list with nothing extracted is kept unchanged.
                if (currencyRewardList.Count <= 0)
                {
                    continue;
                }

                host.AddRange(currencyRewardList);

                // A nested list emptied by extraction is dropped instead of leaving an empty
                // ListReward behind.
                if (tmpRewardsList.Count <= 0)
                { // No more rewards in this list, we can remove it
                    rewardsList.RemoveAt(i);
                }
                else
                { //Update with updated list
                    rewardsList[i] = new ListReward(tmpRewardsList);
                }
            }
            creditRewardsList = host;
        }

        /// <summary>
        /// Extract and remove All resource rewards from the input reward list and return it split into another list.
        /// </summary>
        public static void ExtractResourceRewards(ref List<IReward> rewardsList, out IReadOnlyList<CurrencyReward> resourceRewardsList)
        {
            CurrencyTypeDataSettings currencyTypeDataSettings = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<CurrencyTypeDataSettings>();

            var host = new List<CurrencyReward>();
            // Same backward walk and nested-list rebuild as the main currency extraction, with
            // resource type decided by the currency settings.
            for (int i = rewardsList.Count - 1; i >= 0; --i)
            {
                IReward reward = rewardsList[i];

                if(reward is CurrencyReward currencyReward && currencyTypeDataSettings.IsCurrencyResource(currencyReward.Currency.CurrencyTypeId))
                {
                    host.Add(currencyReward);
                    rewardsList.RemoveAt(i);
                    continue;
                }

                if (reward is not ListReward listReward)
                {
                    continue;
                }

                var tmpRewardsList = new List<IReward>();
                tmpRewardsList.AddRange(listReward.Rewards);

                ExtractResourceRewards(ref tmpRewardsList, out IReadOnlyList<CurrencyReward> currencyRewardList);

                if (currencyRewardList.Count <= 0)
                {
                    continue;
                }

                host.AddRange(currencyRewardList);

                if (tmpRewardsList.Count <= 0)
                { // No more rewards in this list, we can remove it
                    rewardsList.RemoveAt(i);
                }
                else
                { //Update with updated list
                    rewardsList[i] = new ListReward(tmpRewardsList);
                }
            }
            resourceRewardsList = host;
        }

        /// <summary>
        /// Fusion currency rewards for printing
        /// </summary>
        public static List<CurrencyReward> FuseCurrencyRewards(in IReadOnlyList<CurrencyReward> rewardsList)
        {
            var host = new Dictionary<UniqueId, CurrencyReward>();
            for (int i = rewardsList.Count - 1; i >= 0; --i)
            {
                if(rewardsList[i] is not CurrencyReward currencyReward)
                {
                    continue;
                }

                UniqueId currencyUniqueId = currencyReward.Currency.CurrencyTypeId;

                // Amounts of the same currency type are summed into a fresh reward; the first
                // reward seen for a type is stored as is. Input is read backwards, so the first
                // seen is the last in the list.
                if (host.ContainsKey(currencyUniqueId))
                {
                    int sum = host[currencyUniqueId].Currency.Credits + currencyReward.Currency.Credits;
                    host[currencyUniqueId] = new CurrencyReward(new GCU3Currency(sum, currencyUniqueId));
                }
                else
                {
                    host.Add(currencyUniqueId, currencyReward);
                }
            }

            // Output order follows dictionary enumeration, not the input order.
            var result = new List<CurrencyReward>();
            foreach(CurrencyReward rewards in host.Values)
            {
                result.Add(rewards);
            }
            return result;
        }

        /// <summary>
        /// Return true if the rewards list contains only currency rewards of type Resource.
        /// </summary>
        public static bool ContainsOnlyResourceRewards(in IReadOnlyList<IReward> rewardsList)
        {
            CurrencyTypeDataSettings currencyTypeDataSettings = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<CurrencyTypeDataSettings>();

            int count = rewardsList.Count;

            // An empty list counts as not only-resource.
            if(count <= 0)
            {
                return false;
            }

            for (int i = count - 1; i >= 0; --i)
            {
                // Non-currency rewards are ignored, so a list holding only non-currency rewards
                // returns true.
                if (rewardsList[i] is not CurrencyReward currencyReward)
                {
                    continue;
                }

                if(!currencyTypeDataSettings.IsCurrencyResource(currencyReward.Currency.CurrencyTypeId))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Return true if the rewards list contains at least one currency reward of type Resource.
        /// </summary>
        public static bool ContainsAtLeastOneResourceRewards(in IReadOnlyList<IReward> rewardsList)
        {
            CurrencyTypeDataSettings currencyTypeDataSettings = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<CurrencyTypeDataSettings>();

            int count = rewardsList.Count;

            if (count <= 0)
            {
                return false;
            }

            for (int i = count - 1; i >= 0; --i)
            {
                if (rewardsList[i] is not CurrencyReward currencyReward)
                {
                    continue;
                }

                if (currencyTypeDataSettings.IsCurrencyResource(currencyReward.Currency.CurrencyTypeId))
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Modify all of the currency uid rewards to limit their value in order to make sure they do not exceed cap.
        /// The currentlyGainedAmount will be updated in the process to track how much reward will be or has been gained with these limitation.
        /// </summary>
        private static void EnsureCurrencyCapNotExceeded(UniqueId currencyUid, int maxCurrency, ref CatalogEventRewards catalogEventRewards, bool isEventCompleted)
        {
            int currentlyGainedAmount = 0;

            IReward processedFirstTimeCompletionReward;
            // An already completed event will not pay its first-time reward again, so it is passed
            // through uncapped and not counted against the shared budget.
            if(isEventCompleted)
            {
                processedFirstTimeCompletionReward = ProcessEnsureCurrencyCapNotExceeded(catalogEventRewards.FirstTimeCompletionReward,
                    currencyUid, System.Int32.MaxValue, ref currentlyGainedAmount, false);
            }
            else
            {
                processedFirstTimeCompletionReward = ProcessEnsureCurrencyCapNotExceeded(catalogEventRewards.FirstTimeCompletionReward,
                    currencyUid, maxCurrency, ref currentlyGainedAmount, true);
            }

            // Only the first-time and objective rewards add to the running total, since the player
            // can gain both in one run; every later reward is capped against what remains after
            // those two.
            IReward processedObjectiveCompletionReward = ProcessEnsureCurrencyCapNotExceeded(catalogEventRewards.ObjectiveCompletionReward,
                currencyUid, maxCurrency, ref currentlyGainedAmount, true);

            // Position and participation rewards are mutually exclusive outcomes, so each is
            // capped against the same remaining amount and none adds to the total. Example: cap 5,
            // objective gives 3, then each position reward is limited to 2.
            IReward processedFirstPositionReward = ProcessEnsureCurrencyCapNotExceeded(catalogEventRewards.FirstPositionReward,
                currencyUid, maxCurrency, ref currentlyGainedAmount, false);
            IReward processedSecondPositionReward = ProcessEnsureCurrencyCapNotExceeded(catalogEventRewards.SecondPositionReward,
                currencyUid, maxCurrency, ref currentlyGainedAmount, false);
            IReward processedThirdPositionReward = ProcessEnsureCurrencyCapNotExceeded(catalogEventRewards.ThirdPositionReward,
                currencyUid, maxCurrency, ref currentlyGainedAmount, false);
            IReward processedParticipationReward = ProcessEnsureCurrencyCapNotExceeded(catalogEventRewards.ParticipationReward,
                currencyUid, maxCurrency, ref currentlyGainedAmount, false);

            // The rewards are rebuilt in constructor order first, second, third, participation,
            // objective, first-time, which differs from the processing order above.
            catalogEventRewards = new CatalogEventRewards(processedFirstPositionReward, processedSecondPositionReward,
                processedThirdPositionReward, processedParticipationReward, processedObjectiveCompletionReward,
                processedFirstTimeCompletionReward);
        }

        /// <summary>
        /// Process the reward with a reward cap visitor querying the input currency uid and replacing it with a valid reward so
        /// </summary>
        private static IReward ProcessEnsureCurrencyCapNotExceeded(IReward reward, UniqueId currencyUid,
            int maxCurrency, ref int currentlyGainedAmount, bool currentlyGainedAmountTracked)
        {
            // A null slot stays null and consumes nothing from the budget.
            if (reward == null)
            {
                return reward;
            }

            // The allowance shrinks by what tracked rewards have already consumed; with
            // maxCurrency at Int32.MaxValue and a total of 0 this cannot overflow.
            int maxAllowed = maxCurrency - currentlyGainedAmount;

            var visitor = new RewardCapExceedingEnsurerVisitor(new RewardCapExceedingEnsurerVisitorParameters(currencyUid, maxAllowed));

            reward?.Accept(visitor);

            // The visitor's gain is added only for tracked rewards, keeping untracked slots from
            // reducing the budget of later ones.
            if (currentlyGainedAmountTracked)
            {
                currentlyGainedAmount += visitor.TotalGainInReward;
            }
            return visitor.ProcessedRewardOutput;
        }

        /// <summary>
        /// Ensure that all engineer rewards in the input rewards will not bring the player number off engineers
        /// up to a number greater than the input maxCurrency.
        /// </summary>
        private static void EnsureEngineerCapNotExceeded(int maxCurrency, 
            ref CatalogEventRewards catalogEventRewards, bool isEventCompleted)
        {
            int currentlyGainedAmount = 0;

            IReward processedFirstTimeCompletionReward;
            // Same budget rules as the prototype pass: a completed event's first-time reward is
            // uncapped and untracked.
            if (isEventCompleted)
            {
                processedFirstTimeCompletionReward = ProcessEnsureEngineerCapNotExceeded(catalogEventRewards.FirstTimeCompletionReward,
                    System.Int32.MaxValue, ref currentlyGainedAmount, false);
            }
            else
            {
                processedFirstTimeCompletionReward = ProcessEnsureEngineerCapNotExceeded(catalogEventRewards.FirstTimeCompletionReward,
                    maxCurrency, ref currentlyGainedAmount, true);
            }

            IReward processedObjectiveCompletionReward = ProcessEnsureEngineerCapNotExceeded(catalogEventRewards.ObjectiveCompletionReward,
                maxCurrency, ref currentlyGainedAmount, true);

            IReward processedFirstPositionReward = ProcessEnsureEngineerCapNotExceeded(catalogEventRewards.FirstPositionReward,
                maxCurrency, ref currentlyGainedAmount, false);
            IReward processedSecondPositionReward = ProcessEnsureEngineerCapNotExceeded(catalogEventRewards.SecondPositionReward,
                maxCurrency, ref currentlyGainedAmount, false);
            IReward processedThirdPositionReward = ProcessEnsureEngineerCapNotExceeded(catalogEventRewards.ThirdPositionReward,
                maxCurrency, ref currentlyGainedAmount, false);
            IReward processedParticipationReward = ProcessEnsureEngineerCapNotExceeded(catalogEventRewards.ParticipationReward,
                maxCurrency, ref currentlyGainedAmount, false);

            catalogEventRewards = new CatalogEventRewards(processedFirstPositionReward, processedSecondPositionReward,
                processedThirdPositionReward, processedParticipationReward, processedObjectiveCompletionReward,
                processedFirstTimeCompletionReward);
        }

        /// <summary>
        /// Process the reward with a reward cap visitor limiting the input engineers and returning a valid reward.
        /// </summary>
        private static IReward ProcessEnsureEngineerCapNotExceeded(IReward reward, int maxCurrency,
            ref int currentlyGainedAmount, bool currentlyGainedAmountTracked)
        {
            if (reward == null)
            {
                return reward;
            }

            // The engineer overload of the visitor parameters takes no currency uid; the cap
            // applies to engineer rewards only.
            var visitor = new RewardCapExceedingEnsurerVisitor(new RewardCapExceedingEnsurerVisitorParameters(
                maxCurrency - currentlyGainedAmount));

            reward?.Accept(visitor);

            if(currentlyGainedAmountTracked)
            {
                currentlyGainedAmount += visitor.TotalGainInReward;
            }
            return visitor.ProcessedRewardOutput;
        }
    }
}
