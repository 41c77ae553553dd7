/*
 * Defines a forced context that requires the performance shop mode for a country, and can build
 * the info and data to launch it. If no country is configured (the id is Invalid), each member
 * asks the story progression helper for the current shop country. The check and the launch then
 * follow story progress instead of a fixed country. The three members each resolve the country on
 * their own, so they agree only if story progress doesn't change between calls.
 */
namespace Drasario.GCU3.Game.OnBoarding
{
    using Drasario.Common;
    using Drasario.Core;
    using Drasario.Core.Game;
    using Drasario.Game.OnBoarding;
    using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
    using Drasario.GCU3.Catalogs;
    using Drasario.GCU3.Game.PerformanceShop;
    using Drasario.Serialization;

    [MenuPath("PerformanceShop")]
    public class PerformanceShopForcedContext : IForcedGameModeContext
    {
        protected override bool IsGameModeContextCorrect(ref IGameMode currentGameMode)
        {
            if (currentGameMode.RuntimeData.ModeType != GCU3SpecificGameModes.PerformanceShop)
            {
                return false;
            }

            if (currentGameMode.Data is not PerformanceShopGameModeData currentGameModeData)
            {
                return false;
            }

            // Invalid means unset, so the story's current shop country is used instead.
            UniqueId countryUniqueId = _countryUniqueId;

            if (countryUniqueId == UniqueId.Invalid)
            {
                // The helper's success flag is ignored; on failure the comparison uses whatever
                // value the helper assigned to detectedUniqueId.
                GCU3StoryProgressionHelper.TryGetCurrentPerformanceShopCountryId(out UniqueId detectedUniqueId);
                countryUniqueId = detectedUniqueId;
            }

            return currentGameModeData.CountryId == countryUniqueId;
        }

        /// <summary>
        /// Returns true without checking the created values.
        /// </summary>
        public override bool TryCreateGameModeInfoAndGameModeData(out GameModeInfo gameModeInfo, out IGameModeData gameModeData)
        {
            gameModeInfo = CreateGameModeInfo();
            gameModeData = CreateGameModeData();
            return true;
        }

        /// <summary>
        /// Public, so callers can build the info alone; it resolves the country the same way as the
        /// context check.
        /// </summary>
        public GameModeInfo CreateGameModeInfo()
        {
            UniqueId countryUniqueId = _countryUniqueId;

            if (countryUniqueId == UniqueId.Invalid)
            {
                GCU3StoryProgressionHelper.TryGetCurrentPerformanceShopCountryId(out UniqueId detectedUniqueId);
                countryUniqueId = detectedUniqueId;
            }

            return PerformanceShopStarterHelper.CreateGameModeInfo(in countryUniqueId);
        }

        public IGameModeData CreateGameModeData()
        {
            UniqueId countryUniqueId = _countryUniqueId;

            if (countryUniqueId == UniqueId.Invalid)
            {
                GCU3StoryProgressionHelper.TryGetCurrentPerformanceShopCountryId(out UniqueId detectedUniqueId);
                countryUniqueId = detectedUniqueId;
            }

            return PerformanceShopStarterHelper.CreateGameModeData(in countryUniqueId);
        }

        /// <summary>
        /// Left Invalid to follow story progress; set it to pin one country.
        /// </summary>
        [DtdSerializeField]
        [UniqueIdLinker(typeof(CountryDescription))]
        private UniqueId _countryUniqueId = UniqueId.Invalid;
    }
}
