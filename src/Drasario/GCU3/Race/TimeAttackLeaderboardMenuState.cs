/*
 * A game mode state that shows a leaderboard menu on entry and ends itself when that menu is
 * hidden. The constructor finds the LeaderboardMenuModule. On entry the state uses the module's
 * existing menu instance, or subscribes to PrefabInstantiated and asks the module to load one. The
 * menu is set up with the race's scoring id and the hero vehicle's category, found from its IP
 * value. Delete drops both event subscriptions, so a reused module does not call back into a
 * deleted state.
 */
using Drasario.GCU3.Game;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Racing;
using Drasario.GCU3.UI;
using Drasario.GCU3;

namespace Drasario.GCU3.Race
{
    public class TimeAttackLeaderboardMenuState : IGameModeFsmState
    {
        private LeaderboardMenuModule _gameModeUIModule;

        private LeaderboardMenu _menu;

        public TimeAttackLeaderboardMenuState(int stateId, IGameMode gameMode, int nextStateId = int.MinValue)
            : base(stateId, gameMode, nextStateId)
        {
            // A missing module is only logged here; entering the state still uses
            // _gameModeUIModule.
            if (!gameMode.TryGetFirstModuleOfType<LeaderboardMenuModule>(out _gameModeUIModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"{GetType().Name}", $"The RaceMode don't have the specified end race module ! Please add this module.");
            }
        }

        public override void Delete()
        {
            base.Delete();

            if(_menu != null)
            {
                _menu.MenuHidden -= OnMenuHidden;
                _menu = null;
            }

            if(_gameModeUIModule != null)
            {
                _gameModeUIModule.PrefabInstantiated -= RaceEndUICreated;
                _gameModeUIModule = null;
            }
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            // After a give-up the state ends at once, without loading or showing the menu.
            if(GameMode is IGCU3RaceMode raceMode && raceMode.HasGiveUp)
            {
                RequestStateEnd();
                return;
            }

            if (_gameModeUIModule.TryGetPrefabInstance(out var menu))
            {
                _menu = menu;
                ShowRaceEndUI();
            }
            else
            {
                // Subscribing before TryLoadPrefab means an instantiation reported during the load
                // call still reaches RaceEndUICreated.
                _gameModeUIModule.PrefabInstantiated += RaceEndUICreated;

                _gameModeUIModule.TryLoadPrefab(out var _);
            }
        }

        public override void OnExitState()
        {
            base.OnExitState();

            // Hides the menu only if an instance exists, which covers leaving before loading
            // finished.
            if (_gameModeUIModule.TryGetPrefabInstance(out var menu))
            {
                HideRaceEndUI(menu);
            }
        }

        /// <summary>
        /// A one-shot handler: it unsubscribes itself, so a later instantiation does not set up the
        /// menu a second time.
        /// </summary>
        private void RaceEndUICreated(LeaderboardMenu menu)
        {
            _menu = menu;
            _gameModeUIModule.PrefabInstantiated -= RaceEndUICreated;

            ShowRaceEndUI();
        }

        /// <summary>
        /// MenuHidden is subscribed before the data checks. If the race data is missing or is not a
        /// GCU3Race, the state logs and returns without showing the menu.
        /// </summary>
        private void ShowRaceEndUI()
        {
            _menu.MenuHidden += OnMenuHidden;

            GCU3RaceModeHelpers.TryGetGCU3RaceModeData(out var raceModeData);

            if(raceModeData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Duel>($"This is not a [{nameof(GCU3RaceModeData)}] !");
                return;
            }

            if(raceModeData.Race is not GCU3Race race)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Duel>($"This is not a [{nameof(GCU3Race)}] !");
                return;
            }

            // Passes the scoring id and the category id from GetVehicleIP, along with two flags
            // set to true.
            _menu.Init(race.ScoringUID, true, GetVehicleIP(), true);

            _menu.Show();   
        }

        /// <summary>
        /// Returns the hero vehicle's category id, not its IP. The IP is truncated and then looked
        /// up in the GCU3 vehicle catalog extension. Missing save data, missing statistics or an IP
        /// with no matching category is logged and returns UniqueId.Invalid.
        /// </summary>
        private UniqueId GetVehicleIP()
        {
            var hero = GCU3RaceModeHelpers.TryRetrieveHero();

            var vehicle = hero.VehicleActor as Drasario.Racing.Actor.VehicleActor.VehicleActor;
            if (vehicle.SaveData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no VehicleSaveData in this racer...");
                return UniqueId.Invalid;
            }

            if(vehicle.StatisticsModule == null || vehicle.StatisticsModule.LatestData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no IP on this vehicle...");
                return UniqueId.Invalid;
            }

            // The int cast drops the fraction before the lookup, so an IP of 512.8 is looked up as
            // 512.
            float ip = (int)vehicle.StatisticsModule.LatestData.Ip;

            var vehicleCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Drasario.Racing.Catalogs.VehicleCatalog>();
            var vehicleCatalogConfiguration = vehicleCatalog.Data.Configuration;

            var gcu3Configuration = vehicleCatalogConfiguration.GetExtension<Catalogs.GCU3VehicleCatalogConfigurationExtension>();
            if (!gcu3Configuration.TryGetVehicleCategory(ip, out var category))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Can't find category with a vehicle of Ip {ip}");
                return UniqueId.Invalid;
            }
            return category.UniqueId;
        }

        /// <summary>
        /// Unsubscribes before ending the state, so a later hide of the same menu does not request
        /// the end again.
        /// </summary>
        private void OnMenuHidden()
        {
            _menu.MenuHidden -= OnMenuHidden;
            RequestStateEnd();
        }

        private void HideRaceEndUI(LeaderboardMenu menu)
        {
            menu.Hide();
        }
    }
}
