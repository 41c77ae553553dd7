using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;
using static Drasario.Tests.GCU3UI.TitleScreenMenusTests;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// From the title screen to the start of a free play race, with the keys of the keyboard: free play, alone,
    /// the classic race mode, the race (the database's one), its settings, the vehicle (backed out of once, the
    /// choice cancelled, then chosen again; its confirmation box: NO cancels the choice and the vehicle selection
    /// stays, chosen again, YES), and the race's game mode that the game mode manager starts,
    /// with the player's racer and its opponents (player/input/race.txt and modal-confirm.txt).
    /// </summary>
    [Collection("Engine")]
    public class RaceSelectionTests
    {
        private readonly ITestOutputHelper _output;
        public RaceSelectionTests(ITestOutputHelper output) { _output = output; }

        [Fact]
        public void FreePlayRaceChosenWithItsVehicleConfirmedStartsTheRaceGameMode()
        {
            using var run = new TitleScreenRun();
            Step("enter");
            // On a fresh save the account menu shows first (its e-mail form); down twice to skip, which ends it.
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return Focused()?.Handler is Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu; }, 600));
            Step("downArrow");
            Step("downArrow");
            Step("enter");
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return Focused() is TitleScreenMenuContext; }, 600));
            Engine.RunFrames(6); // the title menu ignores presses for its first frames
            Step("downArrow");
            Assert.Equal("FreePlayButton", Selected().name);
            Assert.Equal(new[] { "ALONE", "SPLITSCREEN" }, Step("enter"));
            Assert.IsType<PlayModeSelectionMenuContext>(Focused());
            Step("enter");
            Assert.IsType<RaceModeSelectionMenuContext>(Focused());
            Assert.Equal(Drasario.GCU3.Game.GCU3SpecificGameModes.Classic, ((RaceModeSelectionDataElement)Item()).RaceMode);
            Step("enter");
            // The race selection lists the database's race: the classic race on the track in France.
            Assert.IsType<RaceSelectionMenuContext>(Focused());
            Assert.Equal(Drasario.Player.RaceSelection.Track, (int)((RaceSelectionDataElement)Item()).Race.TrackUID);
            Assert.Contains("CONFIRM", Step("enter"));
            Assert.IsType<RaceSettingsMenuContext>(Focused());
            Step("enter");
            // The vehicle selection lists the two vehicles of the free play.
            var vehicles = (VehicleSelectionMenu)Focused().Handler;
            var models = new List<int>();
            foreach (ItemButton b in vehicles.GetComponentsInChildren<ItemButton>(false))
            {
                if (b.ItemButtonData is VehicleSelectionDataElement element) models.Add((int)element.VehicleSaveData.ModelDescUniqueID);
            }
            Assert.Equal(new[] { 5101, 5102 }, models);
            // Backed out of: the choice is cancelled, the race selection is back.
            Step("escape");
            Assert.IsType<RaceSelectionMenuContext>(Focused());
            Assert.False(vehicles.Enabled);
            // Chosen again: the race, its settings, the vehicle; its confirmation box shows, NO selected.
            Step("enter");
            Step("enter");
            vehicles = Assert.IsType<VehicleSelectionMenu>(Assert.IsType<VehicleSelectionMenuContext>(Focused()).Handler);
            Step("enter");
            var confirm = Assert.IsType<ModalConfirmMenu>(Assert.IsType<ModalConfirmMenuContext>(Focused()).Handler);
            Transform box = confirm.transform.Find("ConfirmDialogBox");
            Assert.True(box.gameObject.activeInHierarchy);
            // Its texts, localized by their keys, read in English from the database's catalog.
            Assert.Equal(new[] { "Race with this vehicle?", "Yes", "No" }, Texts(box));
            Assert.Equal("NoButton", Selected().name);
            // NO: the choice is cancelled, the box closes and the vehicle selection stays; no race starts.
            Step("enter");
            Assert.Same(vehicles, Assert.IsType<VehicleSelectionMenuContext>(Focused()).Handler);
            Assert.True(vehicles.Enabled);
            Assert.False(box.gameObject.activeInHierarchy);
            Assert.IsType<TitleScreenGameMode>(GameModeManager.Instance.CurrentGameMode);
            // Chosen again: the box, YES.
            Step("enter");
            Assert.Same(confirm, Assert.IsType<ModalConfirmMenuContext>(Focused()).Handler);
            Step("upArrow");
            Assert.Equal("YesButton", Selected().name);
            Step("enter");
            // The game mode manager starts the race's game mode on the race's scenes.
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return GameModeManager.Instance.CurrentGameMode is ClassicRaceMode; }, 1200));
            var race = (ClassicRaceMode)GameModeManager.Instance.CurrentGameMode;
            Assert.Equal(Drasario.Player.RaceSelection.Track, (int)race.RaceModeData.Race.TrackUID);
            // The player's racer with the vehicle chosen, and the opponents that the settings' category and difficulty
            // give (their count, the default 9), each with a vehicle of the opponents' preset bank in turn.
            var racers = race.RaceModeData.PredefinedRacers;
            Assert.Equal(5101, (int)Assert.IsType<Drasario.Racing.Racer.PlayerRacerData>(racers[0]).VehicleSaveData.ModelDescUniqueID);
            Assert.Equal(10, racers.Count);
            for (int i = 1; i < racers.Count; i++)
                Assert.Equal(i % 2 == 1 ? 5101 : 5102, (int)Assert.IsType<Drasario.Racing.Racer.OpponentRacerData>(racers[i]).VehicleSaveData.ModelDescUniqueID);
            Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName(Drasario.Player.RaceSelection.TrackScene).isLoaded);
        }

        /// <summary>player/input/vehicle-second.txt: down moves along the vehicle list to its second vehicle, which
        /// is chosen, confirmed and starts the race.</summary>
        [Fact]
        public void SecondVehicleReachedWithDownStartsTheRace()
        {
            using var run = new TitleScreenRun();
            Step("enter");
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return Focused()?.Handler is Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu; }, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(key);
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return Focused() is TitleScreenMenuContext; }, 600));
            Engine.RunFrames(6); // the title menu ignores presses for its first frames
            foreach (string key in new[] { "downArrow", "enter", "enter", "enter", "enter", "enter" }) Step(key);
            Assert.Equal(5101, (int)((VehicleSelectionDataElement)Item()).VehicleSaveData.ModelDescUniqueID);
            Step("downArrow");
            Assert.Equal(5102, (int)((VehicleSelectionDataElement)Item()).VehicleSaveData.ModelDescUniqueID);
            Assert.Contains("Coupe '04", Texts(Selected().transform)); // its name and year, from the database
            Step("enter");
            Step("upArrow");
            Step("enter");
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return GameModeManager.Instance.CurrentGameMode is ClassicRaceMode; }, 1200));
            var race = (ClassicRaceMode)GameModeManager.Instance.CurrentGameMode;
            Assert.Equal(5102, (int)Assert.IsType<Drasario.Racing.Racer.PlayerRacerData>(race.RaceModeData.PredefinedRacers[0]).VehicleSaveData.ModelDescUniqueID);
        }

        /// <summary>The free play's race list gives a page to each country that holds one of its races: France alone (Japan,
        /// in the country catalog too, holds none of them), so no page shows section headers only.</summary>
        [Fact]
        public void FreePlayRaceListHasNoPageForACountryWithoutItsRaces()
        {
            using var run = new TitleScreenRun();
            var data = ((IRaceSelectionDataBuilder)new FreePlayRaceSelectionDataBuilder()).Build(new List<Drasario.GCU3.Vehicle.GCU3VehicleSaveData>(), Drasario.GCU3.Game.GCU3SpecificGameModes.Classic);
            var page = Assert.Single(data.DataPagesList);
            Assert.Contains(page.ElementsList, element => element is RaceSelectionDataElement);
        }

        /// <summary>The data of the selected item button.</summary>
        private static object Item() => Selected().GetComponent<ItemButton>().ItemButtonData;

        /// <summary>The key pressed, then the texts that the focused menu shows.</summary>
        private string[] Step(string key)
        {
            Press(key);
            Engine.RunFrames(30);
            MenuContext context = Focused();
            string[] texts = context?.Handler is Component c ? Texts(c) : new string[0];
            _output.WriteLine($"{key}: {context?.GetType().Name} selected {Selected()?.name} [{string.Join(", ", texts)}]");
            return texts;
        }
    }
}
