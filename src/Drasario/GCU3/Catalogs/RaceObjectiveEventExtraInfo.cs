/*
 * Extra event info carrying a localized race objective text, found through
 * EventDescription.TryGetFirstExtraInfo.
 */
using Drasario.Core.Localization;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    public sealed class RaceObjectiveEventExtraInfo : IEventExtraInfo
    {
        [DtdSerializeField]
        LocalizedString _raceObjectiveLocalizedString = new LocalizedString();

        public LocalizedString RaceObjectiveLocalizedString => _raceObjectiveLocalizedString;
    }
}
