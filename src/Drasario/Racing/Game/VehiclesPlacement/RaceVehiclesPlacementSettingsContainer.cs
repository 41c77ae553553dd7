/*
 * Settings asset listing placement strategy assets, looked up by unique id.
 */
using Drasario.Core;
using UnityEngine;


namespace Drasario.Racing.Game.VehiclesPlacement
{
    public class RaceVehiclesPlacementSettingsContainer : ScriptableObject
    {
        [SerializeField] IRaceVehiclesPlacementSettings[] _raceVehiclesPlacementSettings;

        public IRaceVehiclesPlacementSettings GetRaceVehiclesPlacementSettings(UniqueId settingsId)
        {
            // Linear search that returns the first entry whose id matches, or null when none does.
            for (int i = 0; i < _raceVehiclesPlacementSettings.Length; ++i)
            {
                if (_raceVehiclesPlacementSettings[i].UniqueId == settingsId)
                {
                    return _raceVehiclesPlacementSettings[i];
                }
            }

            return null;
        }
    }
}
