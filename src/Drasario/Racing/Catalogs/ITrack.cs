/*
 * A uniquely identified track: its name, topology id, localized name, race marker list, and
 * whether it is reversed.
 */
using Drasario.Core;
using Drasario.Core.Localization;
using System.Collections.Generic;

namespace Drasario.Racing.Catalogs
{
    public interface ITrack : IUnique
    {
        string TrackName { get; }
        UniqueId Topology { get; }
        LocalizedString LocalizedName { get; }
        List<RaceMarkerData> RaceMarkers { get; }
        bool IsReversedTrack { get; }
    }
}
