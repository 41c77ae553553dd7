using System.IO;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Game.TitleScreen;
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
    /// The vehicle's confirmation box (player/input/modal-confirm.txt): from press start along the race path to the
    /// vehicle selection; the vehicle chosen shows the box with NO selected; NO cancels the choice (the box closes,
    /// the vehicle selection stays, no race starts); chosen again, YES hands the race to the game mode manager.
    /// </summary>
    [Collection("Engine")]
    public class ModalConfirmTests
    {
        private readonly ITestOutputHelper _output;
        public ModalConfirmTests(ITestOutputHelper output) { _output = output; }

        [Fact]
        public void VehicleConfirmationNoKeepsTheVehicleSelectionAndYesStartsTheRace()
        {
            if (Directory.Exists(Application.persistentDataPath)) Directory.Delete(Application.persistentDataPath, true);
            PlayerPrefs.DeleteAll();
            BootToPressStart();
            Step("enter");
            // On a fresh save the account menu shows first (its e-mail form); down twice to skip, which ends it.
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return Focused()?.Handler is Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu; }, 600));
            Step("downArrow");
            Step("downArrow");
            Step("enter");
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return Focused() is TitleScreenMenuContext; }, 600));
            Engine.RunFrames(6); // the title menu ignores presses for its first frames
            Step("downArrow");
            Step("enter"); // free play
            Step("enter"); // alone
            Step("enter"); // the classic race
            Step("enter"); // the race in France
            Step("enter"); // its settings: confirm
            var vehicles = Assert.IsType<VehicleSelectionMenu>(Assert.IsType<VehicleSelectionMenuContext>(Focused()).Handler);
            // The vehicle chosen: the confirmation box shows over the vehicle selection, NO selected.
            Step("enter");
            var confirm = Assert.IsType<ModalConfirmMenu>(Assert.IsType<ModalConfirmMenuContext>(Focused()).Handler);
            Transform box = confirm.transform.Find("ConfirmDialogBox");
            Assert.True(box.gameObject.activeInHierarchy);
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
            // The game mode manager starts the race's game mode with the confirmed vehicle.
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return GameModeManager.Instance.CurrentGameMode is ClassicRaceMode; }, 1200));
            var race = (ClassicRaceMode)GameModeManager.Instance.CurrentGameMode;
            Assert.Equal(5101, (int)Assert.IsType<Drasario.Racing.Racer.PlayerRacerData>(race.RaceModeData.PredefinedRacers[0]).VehicleSaveData.ModelDescUniqueID);
        }

        /// <summary>The key pressed, then a moment for the game to act on it.</summary>
        private void Step(string key)
        {
            Press(key);
            Engine.RunFrames(30);
            _output.WriteLine($"{key}: {Focused()?.GetType().Name} selected {Selected()?.name}");
        }
    }
}
