/*
 * Holds two localized titles set in the inspector, one for confirming the next chapter and one for
 * confirming travel. Each starts as a new LocalizedString, so neither is null, and both are
 * exposed read-only.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Modules
{
    [UseVisualElements]
    public sealed class RaceSelectionDataModuleParameters : IGameModeModuleParameters
    {
        public LocalizedString NextChapterConfirmTitleLocalizedString => _nextChapterConfirmTitleLocalizedString;
        public LocalizedString TravelConfirmTitleLocalizedString => _travelConfirmTitleLocalizedString;

        [SerializeField] private LocalizedString _nextChapterConfirmTitleLocalizedString = new LocalizedString();
        [SerializeField] private LocalizedString _travelConfirmTitleLocalizedString = new LocalizedString();
    }
}
