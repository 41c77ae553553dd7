// The classic race's course on the track in France, as the track's and the race's descriptions hold it
// (Database.db): the track's race markers (the start on the start line, a checkpoint at each quarter of the loop,
// the finish on the last straight, before the grid) and the race's grid (its start spots, two by two behind the
// start line, as many as the race can hold: nine opponents and two players), placed on the track's racing line
// (TrackFrance).
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class RaceCourse
    {
        /// <summary>The most racers on the grid: the free play's most opponents and two players (split screen).</summary>
        public const int GridSize = 11;

        /// <summary>How far the finish is behind the start line, beyond the last row of the grid (m).</summary>
        private const float FinishBehindStart = 90f;

        public static object[] Markers() => new object[]
        {
            Marker(TrackFrance.Gates[0], 0, "RaceStart"),
            Marker(TrackFrance.Gates[12], 12, "Checkpoint"),
            Marker(TrackFrance.Gates[24], 24, "Checkpoint"),
            Marker(TrackFrance.Gates[36], 36, "Checkpoint"),
            Marker(TrackFrance.Offset(0, -FinishBehindStart, 0f), 0, "RaceEnd"),
        };

        private static Fields Marker(Vector3 position, int gate, string type) =>
            F(("_position", position), ("_orientation", TrackFrance.Orientation(gate)), ("_type", type), ("_positionOnSpline", false));

        /// <summary>The race's grid: the first spot on the left just behind the start line, each next one 8 m back,
        /// on the other side of the racing line.</summary>
        public static object Grid()
        {
            var spots = new object[GridSize];
            for (int rank = 0; rank < GridSize; rank++)
            {
                spots[rank] = F(("_position", TrackFrance.Offset(0, -6f - 8f * rank, rank % 2 == 0 ? -3f : 3f)),
                    ("_eulerAngles", TrackFrance.Orientation(0).eulerAngles));
            }
            return New("Drasario.Racing.Game.VehiclesPlacement.SpecificLocationsPlacerProvider", ("_raceStartLocations", spots));
        }
    }
}
