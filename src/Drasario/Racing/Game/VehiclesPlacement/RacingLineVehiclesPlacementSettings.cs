/*
 * Placement settings holding one racing-line entry per placement index, each with a distance and a
 * lateral deviation, and creating a RacingLineVehiclesPlacer bound to these settings.
 */
using UnityEngine;

namespace Drasario.Racing.Game.VehiclesPlacement
{
    public class RacingLineVehiclesPlacementSettings : IRaceVehiclesPlacementSettings
    {
        [SerializeField] RacingLinePlacementSettings[] _racingLinePlacementSettings;
        /// <summary>
        /// A null array counts as empty.
        /// </summary>
        public int RacingLinePlacementSettingsCount => _racingLinePlacementSettings != null ? _racingLinePlacementSettings.Length : 0;

        public override IRaceVehiclesPlacer CreatePlacer()
        {
            return new RacingLineVehiclesPlacer(this);
        }

        public bool TryGetRacingLinePlacementAtIndex(int index, out RacingLinePlacementSettings racingLinePlacementSettings)
        {
            int length = RacingLinePlacementSettingsCount;
            // Only indices 0 to count - 1 succeed; with 3 entries, index 3 or -1 returns false and
            // sets the out value to its default.
            if (index < length && index > -1)
            {
                racingLinePlacementSettings = _racingLinePlacementSettings[index];
                return true;
            }
            racingLinePlacementSettings = default(RacingLinePlacementSettings);
            return false;
        }
    }
}
