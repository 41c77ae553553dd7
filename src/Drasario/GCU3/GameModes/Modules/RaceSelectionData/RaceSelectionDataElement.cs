/*
 * Item data for one selectable race event. It carries the race, the event id, whether it is the
 * main event, whether it can start, and a display title. The title falls back to the track's
 * localized name and can carry a finished marker.
 */
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    public class RaceSelectionDataElement : IItemDataElement, ITitleUIDataProvider, INegativeButtonUIDataProvider, IDisabledButtonUIDataProvider, ILocalizedTooltipUIDataProvider
    {
        /// <summary>
        /// Rich-text marker appended to the title of finished races.
        /// </summary>
        private readonly string FINISHED_SPRITE_TEXT = "<sprite=43 color=#D6FFFF>";

        private IGCU3Race? _race = null;
        private UniqueId _eventUniqueId = UniqueId.Invalid;
        private string _titleText = string.Empty;
        private bool _isMainEvent = false;
        private bool _canStartRace = false;
        private string _toolTipLocalizedKey = string.Empty;
        private bool _forceOneLap = false;
        private bool _disabled = false;

        public IGCU3Race? Race => _race;
        public UniqueId EventUniqueId => _eventUniqueId;
        public string TitleText => _titleText;
        public bool IsMainEvent => _isMainEvent;
        public bool CanStartRace => _canStartRace;
        /// <summary>
        /// Any race that can't be started is presented as a negative button; this is separate from
        /// `IsDisabledButton`.
        /// </summary>
        public bool IsNegativeButton => !_canStartRace;
        /// <summary>
        /// Driven only by the `disabled` argument, independent of `CanStartRace`.
        /// </summary>
        public bool IsDisabledButton => _disabled;
        public string TooltipLocalizedKey => _toolTipLocalizedKey;
        public bool EnableTooltip => !string.IsNullOrEmpty(_toolTipLocalizedKey);
        public bool ForceOneLap => _forceOneLap;

        public RaceSelectionDataElement(in IGCU3Race race, in UniqueId eventUniqueId, in bool isMainEvent, in bool canStartRace, in string titleText = "", in string toolTipLocalizedKey = "", in bool forceOneLap = false, in bool showFinishedUI = false, in bool disabled = false)
        {
            _race = race;
            _eventUniqueId = eventUniqueId;
            _isMainEvent = isMainEvent;
            _canStartRace = canStartRace;
            _toolTipLocalizedKey = toolTipLocalizedKey;
            _forceOneLap = forceOneLap;
            // An empty or null title falls back to the track's localized name for `race`.
            if (string.IsNullOrEmpty(titleText))
            {
                _titleText = GCU3TrackHelper.GetTrackLocalizedName(race);
            }
            else
            {
                _titleText = titleText;
            }
            // The marker is appended after the fallback, separated by a space. For example, "Track
            // A" becomes "Track A" followed by a space and the marker.
            if (showFinishedUI)
            {
                _titleText += " " + FINISHED_SPRITE_TEXT;
            }
            _disabled = disabled;
        }

        /// <summary>
        /// Drops the race reference, after which `Race` returns null.
        /// </summary>
        public override void Delete()
        {
            _race = null;
        }
    }
}
