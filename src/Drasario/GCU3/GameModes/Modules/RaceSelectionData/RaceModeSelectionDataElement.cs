/*
 * Item data for choosing a race mode. It exposes the mode, a title localization key looked up from
 * that mode, and an optional tooltip.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Race;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    public class RaceModeSelectionDataElement : IItemDataElement, ILocalizedTitleUIDataProvider, ILocalizedTooltipUIDataProvider
    {
        /// <summary>
        /// Initial value only; the constructor always overwrites it.
        /// </summary>
        private ProjectSpecificGameMode _raceMode = GCU3SpecificGameModes.Countdown;
        private string _toolTipLocalizedKey = string.Empty;

        public ProjectSpecificGameMode RaceMode => _raceMode;
        /// <summary>
        /// Looked up again on each access rather than cached.
        /// </summary>
        public string TitleLocalizedKey => GetGameModeLocalizedKey(_raceMode);
        public string TooltipLocalizedKey => _toolTipLocalizedKey;
        /// <summary>
        /// The tooltip is shown only when a non-empty key was given.
        /// </summary>
        public bool EnableTooltip => !string.IsNullOrEmpty(_toolTipLocalizedKey);

        public RaceModeSelectionDataElement(in ProjectSpecificGameMode raceMode, in string toolTipLocalizedKey)
        {
            _toolTipLocalizedKey = toolTipLocalizedKey;
            _raceMode = raceMode;
        }

        public override void Delete()
        {

        }

        /// <summary>
        /// Returns the mode's name localization key, or an empty string when the helper has no key
        /// for that mode.
        /// </summary>
        private static string GetGameModeLocalizedKey(in ProjectSpecificGameMode raceMode)
        {
            if (GCU3RaceModeHelpers.TryGetRaceModeNameLocalizedKey(in raceMode, out string localizedKey))
            {
                return localizedKey;
            }

            return string.Empty;
        }
    }
}
