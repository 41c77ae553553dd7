using System.IO;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.MyDorvolia;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.CarDealer;
using TMPro;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The career from a fresh save (player/input/career.txt): CAREER starts the first chapter's car dealer; the
    /// camera nudged, its cursor aims at the first station, selected; its menu shows the car's price and BUY; YES takes
    /// the price from the starting credits and the car is owned; back, the camera moved to the exit's button, which
    /// starts the performance shop of the chapter's country (its scene, France) and its free-roam menu; its race building
    /// starts the chapter's race with the car, given up and back to the shop. A second run goes straight to the shop.
    /// There (player/input/shop-building.txt), edition's building selection buys the part workshop, its placement cancelled
    /// keeps it owned, placed from the owned entry it is on the shop's grid; moved and rotated, stored, placed again from
    /// the inventory, and kept.
    /// </summary>
    [Collection("Engine")]
    public class CareerTests
    {
        [Fact]
        public void CareerBuysTheFirstCarAtTheDealerRacesFromTheShopThenPlacesAWorkshop()
        {
            using var run = new TitleScreenRun();
            var scenes = new System.Collections.Generic.List<string>();
            Application.LogCallback onLog = (condition, stackTrace, type) => { if (condition.StartsWith("Begin loading scene: ")) scenes.Add(condition.Substring(21)); };
            Application.logMessageReceived += onLog;
            Step(run, "enter");
            Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaEmailMenu>() != null, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            run.RunUntil(() => false, 6); // the title menu ignores presses for its first frames
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<CarDealerMenu>() != null, 1500));

            Hold("leftStick/up", 10);
            run.Gamepad("buttonSouth");
            Assert.True(run.RunUntil(() => run.Focused<CarDealerStationMenu>() != null, 300));
            var menu = run.Focused<CarDealerStationMenu>();
            Assert.EndsWith(" 20,000", menu.transform.Find("Price").GetComponent<TMP_Text>().text);
            run.Key("enter");
            Assert.NotNull(run.Focused<ModalConfirmMenu>());
            run.Key("upArrow");
            run.Key("enter");
            GCU3PlayerSaveData save = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
            Assert.Equal(10000, save.Wallet.Currencies[0].Credits);
            Assert.Equal(5101, (int)Assert.Single(save.Vehicles).ModelDescUniqueID);
            Assert.True(run.RunUntil(() => run.Focused<CarDealerStationMenu>() != null, 300));

            run.Key("escape");
            run.RunUntil(() => false, 150); // the camera blends back to the dealer's, and can't move meanwhile
            Hold("leftStick/left", 48);
            run.Gamepad("buttonSouth");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.UI.PerformanceShop.FreeRoamMenu>() != null, 600));
            Assert.Contains("France", scenes);
            Application.logMessageReceived -= onLog;

            // The shop's race building: the cursor aimed at it, submit opens the career's race selection (the chapter's race),
            // the vehicle selection (the car bought), YES: the classic race, the car on the grid, the chapter's event handed to
            // the career's post-race handler. Given up from the pause menu: the race's end (the event not completed), whose
            // PERFORMANCE SHOP goes back to the shop.
            Hold("leftStick/right", 40);
            Hold("leftStick/up", 20);
            run.Gamepad("buttonSouth");
            Assert.True(run.RunUntil(() => run.Focused<RaceSelectionMenu>() != null, 60));
            foreach (string key in new[] { "enter", "enter", "upArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Race.UI.GCU3RaceHudMenu>() != null, 900));
            var race = (Drasario.GCU3.RaceMode.ClassicRaceMode)Drasario.Core.Game.GameModeManager.Instance.CurrentGameMode;
            var racer = Assert.IsType<Drasario.Racing.Racer.PlayerRacerData>(Assert.Single(race.RaceModeData.PredefinedRacers));
            Assert.Equal(5101, (int)racer.VehicleSaveData.ModelDescUniqueID);
            Assert.Equal(Drasario.Player.StoryData.Event, (int)Assert.IsType<Drasario.GCU3.Game.CareerPostRaceHandler>(((Drasario.GCU3.Racing.GCU3RaceModeData)race.Data).PostRaceHandler).EventUniqueId);
            foreach (string key in new[] { "escape", "downArrow", "downArrow", "enter", "upArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<FreeRaceEndMenu>() != null, 300));
            Step(run, "downArrow");
            Step(run, "downArrow");
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.UI.PerformanceShop.FreeRoamMenu>() != null, 600));
            Assert.True(Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story.GCU3StoryProgressionHelper.TryIsEventCompleted(
                (Drasario.Core.UniqueId)Drasario.Player.StoryData.Event, out bool completed));
            Assert.False(completed);

            // The shop (player/input/shop-building.txt): north enters edition, west opens the building selection, which
            // lists the part workshop at its price.
            run.Gamepad("buttonNorth");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Game.PerformanceShop.EditionMenu>() != null, 60));
            run.Gamepad("buttonWest");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Game.PerformanceShop.BuildingSelectionMenu>() != null, 60));
            Transform item = run.Focused<Drasario.GCU3.Game.PerformanceShop.BuildingSelectionMenu>().transform
                .Find("itemsPanel/panelsContainer/scrollableItemsPanelPrefab(Clone)/itemsContainer/defaultItemButtonPrefab(Clone)/buttonUIHandler");
            Assert.Equal("Part Workshop", item.Find("titleLocalizedText").GetComponent<TMP_Text>().text);
            Assert.EndsWith(" 4,000", item.Find("bottomLocalizedText").GetComponent<TMP_Text>().text);
            // A click on it, YES: paid and owned; back cancels the placement (kept owned); clicked again, it is placed.
            TitleScreenMenusTests.Press(ShopItem, "click");
            run.Key("upArrow");
            run.Key("enter");
            Assert.Equal(6000, save.Wallet.Currencies[0].Credits);
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Game.PerformanceShop.BuildingPlacementMenu>() != null, 60));
            run.Key("escape");
            Assert.Equal(9111, (int)Assert.Single(save.OwnedBuildings.OwnedBuildings).BlueprintUID);
            run.Gamepad("buttonWest");
            TitleScreenMenusTests.Press(ShopItem, "click");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Game.PerformanceShop.BuildingPlacementMenu>() != null, 60));
            run.Key("enter");
            Assert.True(run.RunUntil(() => ShopBuildings().Count == 1, 60));
            Assert.Empty(save.OwnedBuildings.OwnedBuildings);
            Assert.Equal(6000, save.Wallet.Currencies[0].Credits);
            // In edition, the cursor aimed at it: submit lifts it, page down rotates it, the stick moves it, submit places it.
            Step(run, "escape");
            Hold("leftStick/right", 5);
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Game.PerformanceShop.BuildingPlacementMenu>() != null, 60));
            Step(run, "pageDown");
            Hold("leftStick/right", 40);
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Game.PerformanceShop.EditionMenu>() != null, 60));
            GCU3BuildingSaveData placed = Assert.Single(ShopBuildings());
            Assert.Equal((1, 1, "CW_90"), (placed.MainCellX, placed.MainCellZ, placed.Orientation.ToString()));
            // Lifted again, the north button stores it: owned, no longer in the shop.
            Hold("leftStick/left", 15);
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Game.PerformanceShop.BuildingPlacementMenu>() != null, 60));
            run.Gamepad("buttonNorth");
            Assert.Empty(ShopBuildings());
            Assert.Single(save.OwnedBuildings.OwnedBuildings);
            // Placed from the inventory (no payment).
            run.Gamepad("buttonWest");
            TitleScreenMenusTests.Press(ShopItem, "click");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Game.PerformanceShop.BuildingPlacementMenu>() != null, 60));
            run.Key("enter");
            Assert.True(run.RunUntil(() => ShopBuildings().Count == 1, 60));
            Assert.Equal(6000, save.Wallet.Currencies[0].Credits);
            Assert.Empty(run.Exceptions);

            // A second run on the same save: CAREER goes straight to the shop (the chapter's intro is validated, a car
            // being owned), the car and the money kept.
            run.NextRun();
            Step(run, "enter");
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            run.RunUntil(() => false, 6);
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.UI.PerformanceShop.FreeRoamMenu>() != null, 1500));
            save = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
            Assert.Equal(6000, save.Wallet.Currencies[0].Credits);
            Assert.Equal(5101, (int)Assert.Single(save.Vehicles).ModelDescUniqueID);
            Assert.Equal(9111, (int)Assert.Single(ShopBuildings()).BlueprintUID);
        }

        /// <summary>player/input/career-race.txt, on the save that career.txt leaves: the chapter's race driven to its finish
        /// (first, alone on the grid); CONTINUE, the career's post-race handler credits the first place's reward, completes
        /// the event and shows the rewards menu; NEXT goes back to the shop.</summary>
        [Fact]
        public void TheChaptersRaceFinishedCreditsItsRewardCompletesTheEventAndGoesBackToTheShop() => RaceSave();

        private static string s_RaceSave;

        /// <summary>The save that career.txt then career-race.txt leave (the race checked as the test above tells), played once
        /// for the tests that start from it.</summary>
        internal static string RaceSave()
        {
            if (s_RaceSave != null) return s_RaceSave;
            string save;
            using (var first = new TitleScreenRun())
            {
                first.Play("career.txt");
                save = first.KeepSave();
            }
            using var run = new TitleScreenRun(save: save);
            run.Play("career-race.txt");
            Assert.Contains("RaceRewardMenu", run.Contexts);
            Assert.Equal(10000 + 5000, GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet.Currencies[0].Credits);
            Assert.True(Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story.GCU3StoryProgressionHelper.TryIsEventCompleted(
                (Drasario.Core.UniqueId)Drasario.Player.StoryData.Event, out bool completed));
            Assert.True(completed);
            Assert.NotNull(run.Focused<Drasario.GCU3.UI.PerformanceShop.FreeRoamMenu>());
            Assert.Empty(run.Exceptions);
            return s_RaceSave = run.KeepSave();
        }

        private const string ShopItem = "PerformanceShopGameMode/uiRoot/PerformanceShopMenuContainer(Clone)/BuildingSelectionMenu/itemsPanel/panelsContainer/"
            + "scrollableItemsPanelPrefab(Clone)/itemsContainer/defaultItemButtonPrefab(Clone)";

        /// <summary>The part workshops placed in France's shop (beside the buildings of its default layout), as its static save module holds them.</summary>
        private static System.Collections.Generic.List<GCU3BuildingSaveData> ShopBuildings() =>
            System.Linq.Enumerable.Single(GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().PerformanceShopSaveDataByCountryId,
                shop => (int)shop.Key == Drasario.Player.CountryData.France).Value.Buildings.FindAll(building => (int)building.BlueprintUID == Drasario.Player.BuildingData.PartWorkshop);

        private static void Step(TitleScreenRun run, string key)
        {
            run.Key(key);
            run.RunUntil(() => false, 30);
        }

        /// <summary>Holds a control of the gamepad for the frames, as an input file's held line does.</summary>
        private static void Hold(string control, int frames)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, $"{Time.frameCount + 1} gamepad {control} {frames}\n");
            Drasario.Player.InputScript script = Drasario.Player.InputScript.Load(file);
            File.Delete(file);
            script.Connect();
            UnityEngine.StandIn.Engine.RunFrames(frames + 3);
        }
    }
}
