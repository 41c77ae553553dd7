/*
 * Runs the free-play phase after a race. Initialize finds the end-of-race menu spawned by the
 * current game mode and sets up its buttons. Start shows that menu and hands the race selection
 * module the free-play race and vehicle data builders plus a fresh copy of this handler. Hiding
 * the menu raises Finished. Stop hides the menu and then, through the base class, saves each
 * player vehicle's total driven distance into the free-play save. Initialize must run before
 * Start, because Start can only show the menu that Initialize stored.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Radio;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.UI;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.Game
{
    public sealed class FreePlayPostRaceHandler : IPostRaceHandler
    {
        /// <summary>
        /// Set by Initialize and cleared by Delete; stays null when the game mode has no
        /// FreeRaceEndMenuModule, which is why Start and Stop check it first.
        /// </summary>
        private FreeRaceEndMenu _raceEndMenu;

        public FreePlayPostRaceHandler() : base() { }

        /// <summary>
        /// Used by Clone; neither this class nor the base copies any state, so the copy starts with
        /// no menu and no Finished subscribers.
        /// </summary>
        public FreePlayPostRaceHandler(
            FreePlayPostRaceHandler other
            ) : base(other)
        { }

        public override void Delete()
        {
            _raceEndMenu = null;

            base.Delete();
        }

        public override void Initialize()
        {
            if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType<FreeRaceEndMenuModule>(
                    out FreeRaceEndMenuModule raceEndMenuModule
                ))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no [FreeRaceEndMenuModule] in this gamemode !");
                return;
            }

            // The module is cast to its prefab-spawner interface to reach the menu instance it
            // spawned.
            _raceEndMenu = (raceEndMenuModule as Core.Game.IGameModePrefabSpawnerModule<FreeRaceEndMenu>).PrefabInstance;
            _raceEndMenu.EnableRaceModeSelection();
            _raceEndMenu.InitialiseButtons(false, true, true);
        }

        public override void Start()
        {
            if (_raceEndMenu == null)
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no [FreeRaceEndMenuModule] in this gamemode !");
            }
            else
            {
                // Subscribed on each Start and removed again in OnFreeRaceEndMenuHidden, so one
                // hide yields one SetFinished call.
                _raceEndMenu.MenuHidden += OnFreeRaceEndMenuHidden;
                _raceEndMenu.Show();
            }

            // This runs even when the menu is missing, so race selection is still set up after the
            // error is logged.
            if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(
                    out ConfigurableRaceSelectionDataModule raceSelectionModule
                ))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes>("No ConfigurableRaceSelectionDataModule");
                return;
            }

            // Clone gives the selection module its own handler instance, separate from this one.
            raceSelectionModule.Initialize(new FreePlayRaceSelectionDataBuilder(), new FreePlayVehicleSelectionDataBuilder(), Clone(), true, true);
        }

        public override void Stop()
        {
            if (_raceEndMenu != null)
            {
                _raceEndMenu.Hide();
            }

            // Base Stop saves engine distances, after the menu has been hidden.
            base.Stop();
        }

        public override IPostRaceHandler Clone()
        {
            return new FreePlayPostRaceHandler(this);
        }

        public override GameModeRadioData GenerateRadioData(Core.UniqueId eventUniqueId)
        {
            if (RadioCatalog.TryRetrieveConfiguration(out var configuration) &&
                configuration.TryRetrieveAllRadios(out var availableRadios)) 
            {
                return new GameModeRadioData(availableRadios);
            }

            // Null when the radio catalog has no configuration or that configuration yields no
            // radio list.
            return null;
        }

        protected override void SaveEngineDistance()
        {
            // Returns without saving when no manager exists or the current mode is not a GCU3 race
            // mode.
            if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance) return;
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode is not IGCU3RaceMode gcu3RaceMode) return;

            if (gcu3RaceMode.TryGetFirstModuleOfType<Drasario.Racing.Game.RacersManagementModule>(out var racersManagement))
            {
                System.Collections.Generic.List<Drasario.Racing.Racer.IRacer> playerList = new System.Collections.Generic.List<Drasario.Racing.Racer.IRacer>();
                racersManagement.GetPlayerRacers(ref playerList);

                var saveModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3FreePlayEngineDistanceSaveModule>();
                var saveData = saveModule.FreePlayEngineDistanceSaveData;

                foreach (var player in playerList)
                {
                    var vehicleActor = player.VehicleActor;

                    // Vehicles without the data module are skipped; for the rest, the total
                    // distance is stored under the unique ID of the vehicle's model.
                    if (vehicleActor.TryGetFirstModule(out Drasario.GCU3.Actor.GCU3VehicleActorDataModule vehicleStats))
                    {
                        Core.UniqueId uniqueId = vehicleActor.Builder.BuildRequest.BuildParameters.VehicleSaveData.ModelDescUniqueID;
                        float distance = vehicleStats.TotalDistance;
                        saveData.SetEngineDistance(uniqueId, distance);
                    }
                }

                // A single save after the loop covers all players, and it runs even when the
                // player list is empty.
                saveModule.TrySave();
            }
        }

        private void OnFreeRaceEndMenuHidden()
        {
            // Unsubscribing first stops a later hide of the same menu from finishing this handler
            // again.
            _raceEndMenu.MenuHidden -= OnFreeRaceEndMenuHidden;
            SetFinished();
        }
    }
}
