// The free play's race in Database.db: the topology in France, the track on it (with its intro cinematic, RaceMenus)
// and the classic race on that track (the ids and scene names that the race selection uses, RaceSelection; the story's
// event races it too, its player placed first on the grid); beside them, the story's race in Japan (JapanRace).
using System.Linq;
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class RaceData
    {
        public static Fields Topologies() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.TopologyDescription",
            ("_uniqueId", RaceSelection.Topology), ("_terrainScene", RaceSelection.TopologyScene),
            ("_localizedName", F(("_identifier", "TOPOLOGY_FRANCE"))), ("_countryUniqueId", RaceSelection.France)), JapanRace.TopologyDescription() });

        public static Fields Tracks() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.TrackDescription",
            ("_uniqueId", RaceSelection.Track), ("_trackName", "Circuit de France"), ("_topology", RaceSelection.Topology),
            ("_trackScene", RaceSelection.TrackScene), ("_lapCountInFreeMode", 1), ("_localizedName", F(("_identifier", "TRACK_FRANCE"))),
            ("_markers", RaceCourse.Markers()), ("_raceMarkerModelSetId", RaceRoot.MarkerModelSet),
            ("_raceCinematicIntroAssetRef", F(("_assetGUID", Guid(RaceMenus.CinematicIntroPath))))), JapanRace.TrackDescription() });

        public static Fields RaceList() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.RaceDescription",
            ("_uniqueId", RaceSelection.Race), ("_editorName", "Sprint"), ("_trackUID", RaceSelection.Track), ("_racePlacementProvider", RaceCourse.Grid()),
            ("_raceSetup", F(("_raceModeSetup", New("Drasario.GCU3.Catalogs.ClassicRaceModeSetup", ("_minimumRankingToWin", 1), ("_opponentCount", 0), ("_playerPlacement", 1)))))) }
            .Concat(Modes.RaceDescriptions()).Append(Traffic.Race()).Append(JapanRace.RaceDescription()).ToArray());

        /// <summary>The back-on-track trigger that every race car's trigger module reads (its description 332783).</summary>
        public static Fields BackOnTrackTriggers() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.BackOnTrackTriggerRaceDescription",
            ("_uniqueId", 332783), ("_editionName", "Race")) });
    }
}
