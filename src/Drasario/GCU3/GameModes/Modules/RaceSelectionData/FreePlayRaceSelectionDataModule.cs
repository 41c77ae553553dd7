/*
 * Race-selection module for free play with fixed behaviour. The race settings menu and
 * last-vehicle saving are always enabled. The race and vehicle lists come from free-play builders
 * created anew on each call, and every request gets a fresh free-play post-race handler. Radio
 * data lists all radios from the radio catalog configuration. Chapter progression and travel do
 * nothing in this mode.
 */
using System.Collections.Generic;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.Core.Game;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Game.Radio;
using Drasario.GCU3.Game;
using Drasario.GCU3.Vehicle;
using System;
using Drasario.Core;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    public sealed class FreePlayRaceSelectionDataModule : IRaceSelectionDataModule
    {
        protected override bool UseRaceSettingsMenu { get { return true; } }

        protected override bool SaveLastSelectedVehicle { get { return true; } }

        public FreePlayRaceSelectionDataModule(IGameMode gameMode, RaceSelectionDataModuleParameters parameters) : base(gameMode, parameters)
        {

        }

        protected override ScrollableItemsData.ScrollableItemsData CreateRaceSelectionData(in IReadOnlyList<GCU3VehicleSaveData> availableVehiclesList, in System.Nullable<ProjectSpecificGameMode> forcedRaceMode = null)
        {
            // A new builder is created per call, so this module holds no builder between menu
            // builds.
            return ((IRaceSelectionDataBuilder)new FreePlayRaceSelectionDataBuilder()).Build(in availableVehiclesList, in forcedRaceMode);
        }

        public override async System.Threading.Tasks.Task<ScrollableItemsData.ScrollableItemsData> CreateVehicleSelectionData(IVehicleFilter vehicleFilter, IVehicleSelectionOverride vehicleSelectionOverride, System.Nullable<int> specificPlayerIndex)
        {
            return await ((IVehicleSelectionDataBuilder)new FreePlayVehicleSelectionDataBuilder()).Build(vehicleFilter, vehicleSelectionOverride, specificPlayerIndex);
        }

        /// <summary>
        /// A new handler instance is returned on every call.
        /// </summary>
        public override IPostRaceHandler GetPostRaceHandler(in RaceSelectionDataElement raceSelectionDataElement)
        {
            return new FreePlayPostRaceHandler();
        }

        public override GameModeRadioData GenerateRadioData(in Modules.RaceSelectionData.RaceSelectionDataElement selectedRaceDataElement)
        {
            // Both lookups must succeed: a missing radio configuration or a failed radio list
            // retrieval yields null. On success the radio data receives every radio uid, default
            // values for its two UniqueId arguments and false for its flag.
            if (IConfigurationBuildableCatalog<RadioCatalog, RadioCatalogData, RadioDescription, RadioCatalogConfiguration>.TryRetrieveConfiguration(out var config)
                && config.TryRetrieveAllRadios(out var radioUids))
            {
                return new GameModeRadioData(radioUids, default(UniqueId), default(UniqueId), false);
            }
            return null;
        }

        /// <summary>
        /// Returns an already completed task, so awaiting callers continue at once.
        /// </summary>
        public override System.Threading.Tasks.Task GoToNextChapterAsync(NextChapterSelectionDataElement nextChapterSelectionDataElement)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public override void Travel(TravelSelectionDataElement travelSelectionDataElement)
        {
        }
    }
}
