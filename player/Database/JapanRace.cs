// The story's race in Japan in Database.db: a topology in Japan's country, the track on it and the classic race on that
// track (one lap, no opponents, the player first on the grid). Japan has no ground of its own: its topology and track
// name the scenes of France's (Topology_France, Track_France: the same loop, its markers and grid, RaceCourse), so the
// race is in Japan by its topology's country, which the career's race selection reads.
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class JapanRace
    {
        public const int Topology = 7351, Track = 7352, Race = 7353;

        public static object TopologyDescription() => Description("Drasario.GCU3.Catalogs.TopologyDescription",
            ("_uniqueId", Topology), ("_terrainScene", RaceSelection.TopologyScene),
            ("_localizedName", F(("_identifier", "TOPOLOGY_JAPAN"))), ("_countryUniqueId", CountryData.Japan));

        public static object TrackDescription() => Description("Drasario.GCU3.Catalogs.TrackDescription",
            ("_uniqueId", Track), ("_trackName", "Circuit du Japon"), ("_topology", Topology),
            ("_trackScene", RaceSelection.TrackScene), ("_lapCountInFreeMode", 1), ("_localizedName", F(("_identifier", "TRACK_JAPAN"))),
            ("_markers", RaceCourse.Markers()), ("_raceMarkerModelSetId", RaceRoot.MarkerModelSet));

        public static object RaceDescription() => Description("Drasario.GCU3.Catalogs.RaceDescription",
            ("_uniqueId", Race), ("_editorName", "Sprint Japan"), ("_trackUID", Track), ("_racePlacementProvider", RaceCourse.Grid()),
            ("_raceSetup", F(("_raceModeSetup", New("Drasario.GCU3.Catalogs.ClassicRaceModeSetup", ("_minimumRankingToWin", 1), ("_opponentCount", 0), ("_playerPlacement", 1))))));
    }
}
