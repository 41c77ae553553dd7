/*
 * Serializable link from data to one placement settings asset, stored by id. Each call looks the
 * asset up again. The game manager's settings container must hold a
 * RaceVehiclesPlacementSettingsContainer, which is then searched for the id. Either failure logs
 * an error and yields null.
 */
using Drasario.Common;
using Drasario.UI;
using Drasario.Core;
using Drasario.Serialization;
using Drasario.Core.Game;
using UnityEngine;


namespace Drasario.Racing.Game.VehiclesPlacement
{
    [UseVisualElements]
    [System.Serializable]
    public sealed class RaceVehiclesPlacementSettingsProvider : IRaceVehiclesPlacerProvider
    {
        [DtdSerializeField]
        [SerializeField] [UniqueIdLinker(typeof(IRaceVehiclesPlacementSettings))] UniqueId _racePlacementSettingsId = UniqueId.Invalid;

        /// <summary>
        /// Without resolvable settings, FrontPosition falls back to true, matching the settings
        /// asset's own default, and CreatePlacer returns null.
        /// </summary>
        public bool FrontPosition => GetPlacementSettings()?.FrontPosition ?? true;
        public IRaceVehiclesPlacer CreatePlacer() => GetPlacementSettings()?.CreatePlacer();

        public IRaceVehiclesPlacementSettings GetPlacementSettings()
        {
            if (!BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance.GameSettingsContainer.TryGetSettings(out RaceVehiclesPlacementSettingsContainer raceVehiclesPlacementSettingsContainer))
            {
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>($"Could not find a RaceVehiclesPlacementSettingsContainer in the GameSettingsContainer");
                return null;
            }

            IRaceVehiclesPlacementSettings raceVehiclesPlacementSettings = raceVehiclesPlacementSettingsContainer.GetRaceVehiclesPlacementSettings(_racePlacementSettingsId);

            if(raceVehiclesPlacementSettings == null)
            {
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>($"Could not find a PlacementSettingsContainer with the id : {_racePlacementSettingsId}");
                return null;
            }

            return raceVehiclesPlacementSettings;
        }
    }
}
