using System.Linq;
using Drasario.Core.UI;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.GCU3.Vehicle;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The performance shop's jobs, each played from its input file (player/input/shop-*.txt) on the save that
    /// player/input/shop-building.txt leaves (career.txt's path to France's shop, the part workshop placed at cell (1, 0)),
    /// and what it saved found again on the next run.
    /// </summary>
    [Collection("Engine")]
    public class PerformanceShopTests
    {
        private static string s_ShopSave;

        /// <summary>A run from the save that shop-building.txt leaves (played once, its data folder kept).</summary>
        private static TitleScreenRun FromShopSave()
        {
            if (s_ShopSave == null)
            {
                using var first = new TitleScreenRun();
                first.Play("shop-building.txt");
                s_ShopSave = first.KeepSave();
            }
            return new TitleScreenRun(save: s_ShopSave);
        }

        private static string s_DockSave;

        /// <summary>The save that shop-building.txt then shop-dock.txt leave (the car docked in the part workshop).</summary>
        private static string DockSave()
        {
            if (s_DockSave == null)
            {
                using var dock = FromShopSave();
                dock.Play("shop-dock.txt");
                s_DockSave = dock.KeepSave();
            }
            return s_DockSave;
        }

        private static TitleScreenRun FromDockSave() => new TitleScreenRun(save: DockSave());

        /// <summary>The next run: press start, CAREER goes straight to the shop's free-roam menu.</summary>
        private static void NextRunToShop(TitleScreenRun run)
        {
            run.NextRun();
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            run.RunUntil(() => false, 6); // the title menu ignores presses for its first frames
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<FreeRoamMenu>() != null, 1500));
        }

        /// <summary>The part workshop placed in France's shop (beside its race building), as its static save module holds it.</summary>
        private static GCU3BuildingSaveData Workshop() =>
            GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().PerformanceShopSaveDataByCountryId
                .Single(shop => (int)shop.Key == Drasario.Player.CountryData.France).Value.Buildings.Single(building => (int)building.BlueprintUID == Drasario.Player.BuildingData.PartWorkshop);

        /// <summary>A building of France's shop, by its blueprint, as its static save module holds it.</summary>
        private static GCU3BuildingSaveData Building(int blueprint) =>
            GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().PerformanceShopSaveDataByCountryId
                .Single(shop => (int)shop.Key == Drasario.Player.CountryData.France).Value.Buildings.Single(building => (int)building.BlueprintUID == blueprint);

        /// <summary>player/input/shop-parking.txt: the empty parking selected, its close-up car menu asks for a car; the first car
        /// chosen is snapped into it (its interior view's markers on the main camera, no exception) and saved; the next run docks it there.</summary>
        [Fact]
        public void TheCarChosenInTheEmptyParkingsCloseUpMenuIsDockedThere()
        {
            using var run = FromShopSave();
            run.Play("shop-parking.txt");
            Assert.Contains("PerformanceShopCloseUpCarMenu", run.Contexts);
            Assert.Equal(5101, (int)Building(Drasario.Player.BuildingData.Parking).DockedVehicleModelUID);
            Assert.Empty(run.Exceptions);
            NextRunToShop(run);
            var parking = PerformanceShopGameMode.Current.CurrentBuildings.OfType<BuildingCarDock>().Single(dock => (int)dock.BuildingSaveData.BlueprintUID == Drasario.Player.BuildingData.Parking);
            Assert.True(run.RunUntil(() => parking.DockedActor != null, 300));
        }

        /// <summary>player/input/shop-drag.txt: enter held over the workshop drags its car, the stick takes it to the empty parking,
        /// enter drops it there; the next run docks it in the parking.</summary>
        [Fact]
        public void ACarDraggedFromTheWorkshopToTheEmptyParkingIsDockedThere()
        {
            using var run = FromDockSave();
            run.Play("shop-drag.txt");
            Assert.Contains("CarDragMenu", run.Contexts);
            Assert.Equal(5101, (int)Building(Drasario.Player.BuildingData.Parking).DockedVehicleModelUID);
            Assert.Equal(Drasario.Core.UniqueId.Invalid, Workshop().DockedVehicleModelUID);
            Assert.Empty(run.Exceptions);
            NextRunToShop(run);
            var parking = PerformanceShopGameMode.Current.CurrentBuildings.OfType<BuildingCarDock>().Single(dock => (int)dock.BuildingSaveData.BlueprintUID == Drasario.Player.BuildingData.Parking);
            Assert.True(run.RunUntil(() => parking.DockedActor != null, 300));
        }

        /// <summary>player/input/shop-drag.txt played again on the save that shop-drag.txt then shop-second-car.txt leave (the
        /// Coupe bought and docked in the workshop, the first car in the parking): the Coupe dragged onto the parking's car, the
        /// two cars swap docks; the next run docks them so.</summary>
        [Fact]
        public void ACarDraggedOntoTheParkingsCarSwapsDocksWithIt()
        {
            string save = DockSave();
            foreach (string input in new[] { "shop-drag.txt", "shop-second-car.txt" })
            {
                using var step = new TitleScreenRun(save: save);
                step.Play(input);
                save = step.KeepSave();
            }
            using var run = new TitleScreenRun(save: save);
            run.Play("shop-drag.txt");
            Assert.Equal(5101, (int)Workshop().DockedVehicleModelUID);
            Assert.Equal(5102, (int)Building(Drasario.Player.BuildingData.Parking).DockedVehicleModelUID);
            Assert.Empty(run.Exceptions);
            NextRunToShop(run);
            var parking = PerformanceShopGameMode.Current.CurrentBuildings.OfType<BuildingCarDock>().Single(dock => (int)dock.BuildingSaveData.BlueprintUID == Drasario.Player.BuildingData.Parking);
            Assert.True(run.RunUntil(() => parking.DockedActor != null, 300));
            Assert.Equal(5102, (int)parking.DockedActor.SaveData.ModelDescUniqueID);
        }

        /// <summary>player/input/shop-drag-store.txt: the workshop's car dragged, the drag menu's alternative menu 2 puts it in the
        /// inventory: the dock empty, the car still owned.</summary>
        [Fact]
        public void ADraggedCarPutInTheInventoryLeavesItsDockEmpty()
        {
            using var run = FromDockSave();
            run.Play("shop-drag-store.txt");
            Assert.Contains("CarDragMenu", run.Contexts);
            Assert.Equal(Drasario.Core.UniqueId.Invalid, Workshop().DockedVehicleModelUID);
            Assert.Single(GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Vehicles);
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/shop-store-car.txt: space held over the workshop (the held alternative menu 2) stores its car; the
        /// next run finds the dock empty, the car still owned.</summary>
        [Fact]
        public void ACarStoredWithTheHeldAlternativeMenuLeavesItsDockEmpty()
        {
            using var run = FromDockSave();
            run.Play("shop-store-car.txt");
            Assert.Equal(Drasario.Core.UniqueId.Invalid, Workshop().DockedVehicleModelUID);
            Assert.Empty(run.Exceptions);
            NextRunToShop(run);
            run.RunUntil(() => false, 300);
            Assert.Null(PerformanceShopGameMode.Current.CurrentBuildings.OfType<PartWorkshop>().Single().DockedActor);
            Assert.Single(GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Vehicles);
        }

        /// <summary>player/input/shop-dock.txt: the workshop selected, its empty dock asks for a car; the first car chosen is
        /// snapped into it and saved; the next run docks it again.</summary>
        [Fact]
        public void TheCarChosenForTheWorkshopsDockIsDockedAgainOnTheNextRun()
        {
            using var run = FromShopSave();
            run.Play("shop-dock.txt");
            Assert.Equal(5101, (int)Workshop().DockedVehicleModelUID);
            Assert.Empty(run.Exceptions);
            NextRunToShop(run);
            var workshop = PerformanceShopGameMode.Current.CurrentBuildings.OfType<PartWorkshop>().Single();
            Assert.True(run.RunUntil(() => workshop.DockedActor != null, 300));
        }

        /// <summary>player/input/shop-card-bio.txt: in the workshop menu, the alternative menu 2 (the gamepad's north button, then y on
        /// the keyboard) cycles the docked car's card from its statistics to its bio (region, year, style points, trivia) and back.</summary>
        [Fact]
        public void TheCarCardsAlternativeMenu2ShowsItsBioThenItsStatisticsAgain()
        {
            using var run = FromDockSave();
            var bio = new System.Collections.Generic.HashSet<string>();
            bool statisticsAgain = false;
            run.Play("shop-card-bio.txt", () =>
            {
                var card = run.Focused<PerformanceShopWorkshopMenu>()?.GetComponentInChildren<PerformancePartGaugesPanel>();
                var shown = card?.GetComponentInChildren<VehicleBioPanel>();
                if (shown != null) foreach (var text in shown.GetComponentsInChildren<TMPro.TextMeshProUGUI>()) bio.Add(text.text);
                if (UnityEngine.Time.frameCount == 1950)
                    statisticsAgain = card.GetComponentInChildren<VehicleBioPanel>() == null && card.GetComponentInChildren<PerformanceDifferentialUI>() != null;
            });
            Assert.Superset(new System.Collections.Generic.HashSet<string> { "French", "1998",
                System.Linq.Enumerable.Single(Drasario.Player.Strings.English, entry => entry.key == "VEHICLE_ROADSTER_TRIVIA").text }, bio);
            Assert.True(statisticsAgain);
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/shop-upgrade.txt: the workshop menu's upgrade button, the second rank confirmed: paid and the
        /// workshop's rank raised; the next run finds it at that rank.</summary>
        [Fact]
        public void TheWorkshopUpgradedToItsSecondRankIsKept()
        {
            using var run = FromShopSave();
            run.Play("shop-upgrade.txt");
            Assert.Equal(1, Workshop().Rank);
            Assert.Equal(6000 - Drasario.Player.Career.Prices.PartWorkshopUpgradePrice,
                GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet.Currencies[0].Credits);
            Assert.Contains("PerformanceShopWorkshopUpgradeMenu", run.Contexts);
            Assert.Empty(run.Exceptions);
            NextRunToShop(run);
            Assert.Equal(1, PerformanceShopGameMode.Current.CurrentBuildings.OfType<PartWorkshop>().Single().BuildingSaveData.Rank);
        }

        /// <summary>player/input/shop-engineer.txt: the workshop menu's engineers button shows the assignment menu with the
        /// workshop's passive for a first engineer; with no engineer owned, submit assigns none.</summary>
        [Fact]
        public void TheWorkshopsEngineerPassiveIsListedButNoneIsAssignedWithoutAnEngineer()
        {
            using var run = FromShopSave();
            run.Play("shop-engineer.txt");
            Assert.Contains("EngineersAssignementMenu", run.Contexts);
            GCU3PlayerSaveData save = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
            Assert.Empty(save.OwnedEngineers.OwnedEngineers);
            Assert.Empty(save.OwnedEngineers.BuildingEngineersSaveData);
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/shop-engineer-assign.txt, on the save that shop-building.txt then career-race.txt (the chapter's
        /// race won: its first-time completion reward, one engineer) leave: the engineer assigned to the workshop with
        /// its passive, every car's rating recomputed; the next run finds both, and spawns the engineer, who walks to the workshop's lift to work.</summary>
        [Fact]
        public void TheEngineerWonInTheChaptersRaceIsAssignedToTheWorkshopWithItsPassive()
        {
            string save = null;
            foreach (string input in new[] { "shop-building.txt", "career-race.txt" })
            {
                using var step = new TitleScreenRun(save: save);
                step.Play(input);
                save = step.KeepSave();
            }
            using var run = new TitleScreenRun(save: save);
            run.Play("shop-engineer-assign.txt");
            GCU3PlayerSaveData data = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
            Assert.Equal(Drasario.Player.BuildingData.PartWorkshop, (int)Assert.Single(data.OwnedEngineers.BuildingEngineersSaveData).BuildingBlueprintId);
            Assert.Equal(Drasario.Player.CarDealerData.WeightBoost, (int)Assert.Single(data.PassivesSaveData.OwnedPassives));
            Assert.True(Assert.Single(data.Vehicles).PI > 0);
            Assert.Empty(run.Exceptions);
            NextRunToShop(run);
            data = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
            Assert.Single(Assert.Single(data.OwnedEngineers.BuildingEngineersSaveData).AssociatedEngineers);
            Assert.Single(data.PassivesSaveData.OwnedPassives);
            GCU3Engineer engineer = Assert.Single(UnityEngine.Object.FindObjectsByType<GCU3Engineer>(UnityEngine.FindObjectsSortMode.None));
            Assert.True(run.RunUntil(() => engineer.CurrentPOI != null && UnityEngine.Vector3.Distance(engineer.transform.position, engineer.CurrentPOI.Location) < 0.1f));
            Assert.Equal("H_Lift", engineer.CurrentPOI.Identifier);
            Assert.True(engineer.IsAssignedForWork);
        }

        /// <summary>player/input/shop-nav.txt: tab in the workshop menu stays on the shop's one workshop; the left stick's press in
        /// free roam shows the workshops' overview with the part workshop's level and engineers.</summary>
        [Fact]
        public void TheWorkshopsOverviewShowsThePartWorkshopsLevelAndEngineers()
        {
            using var run = FromShopSave();
            string level = null;
            MenuContextManager.Instance.ContextChange += context =>
            {
                if (context?.Handler is WorkshopsOverviewMenu overview) level = overview.transform.Find("PartWorkshop/LevelText").GetComponent<TMPro.TMP_Text>().text;
            };
            run.Play("shop-nav.txt");
            Assert.Equal("1", level);
            Assert.Equal("FreeRoamMenu", run.Contexts.Last(name => name != null));
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/shop-dealer.txt: the car dealer building's menu goes to France's car dealer, where the second car
        /// is bought; the exit goes back to the shop.</summary>
        [Fact]
        public void TheCarDealerBuildingLeadsToTheDealerWhereASecondCarIsBought()
        {
            using var run = FromShopSave();
            run.Play("shop-dealer.txt");
            GCU3PlayerSaveData save = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
            Assert.Equal(new[] { 5101, 5102 }, save.Vehicles.Select(vehicle => (int)vehicle.ModelDescUniqueID));
            Assert.Equal(1000, save.Wallet.Currencies[0].Credits);
            Assert.Contains("CarDealerBuildingMenu", run.Contexts);
            Assert.IsType<FreeRoamMenu>(run.Focused<FreeRoamMenu>());
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/shop-part.txt: the docked car's light body bought in the workshop (confirmed): paid, crafted, fitted,
        /// the car's rating recomputed, the item claim shown; the next run docks the car with it, its rating kept.</summary>
        [Fact]
        public void ALightBodyBoughtInThePartWorkshopIsFittedAndRaisesTheCarsRating()
        {
            using var run = FromShopSave();
            run.Play("shop-part.txt");
            GCU3PlayerSaveData save = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
            int lightBody = Drasario.Player.VehicleData.Parts(5001)[1];
            Assert.Equal(6000 - Drasario.Player.Career.Prices.LightBodyPrice, save.Wallet.Currencies[0].Credits);
            Assert.Contains(lightBody, save.CraftedParts.CraftedParts.Select(id => (int)id));
            GCU3VehicleSaveData car = save.Vehicles.Single();
            Assert.Equal(lightBody, (int)car.PartsData.Single().CurrentPartUniqueID);
            Assert.True(car.PI > 625, $"rating {car.PI}");
            Assert.Contains("ItemClaimMenu", run.Contexts);
            Assert.Empty(run.Exceptions);
            NextRunToShop(run);
            var workshop = PerformanceShopGameMode.Current.CurrentBuildings.OfType<PartWorkshop>().Single();
            Assert.True(run.RunUntil(() => workshop.DockedActor != null, 300));
            Assert.Equal(lightBody, (int)workshop.DockedActor.SaveData.PartsData.Single().CurrentPartUniqueID);
            Assert.Equal(car.PI, GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Vehicles.Single().PI);

            // A handle of the docked car's part opener grabbed and let go, as its trigger reports them.
            var opener = workshop.DockedActor.GetComponent<Drasario.GCU3.Vehicles.PartsOpener.PartOpener>();
            opener.OnHandleGrabed();
            opener.OnHandleReleased(new Drasario.GCU3.Vehicles.PartsOpener.PartOpenerCommand(0f, 60f, UnityEngine.Vector3.up, opener.transform,
                UnityEngine.Vector3.zero, Drasario.GCU3.Vehicles.PartsOpener.PartState.Closed, opener, 0.1f, 0.5f));
        }
    }
}
