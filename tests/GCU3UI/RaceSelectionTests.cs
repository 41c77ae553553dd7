using System;
using System.Collections.Generic;
using System.IO;
using Drasario.Common;
using Drasario.Core.Boot;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// From the title screen's press-start menu to the free play: the play mode (solo), the race mode (classic),
    /// and the race selection menu listing the database's races of that mode.
    /// </summary>
    [Collection("Engine")]
    public class RaceSelectionTests
    {
        private readonly ITestOutputHelper _output;
        private readonly List<string> _errors = new List<string>();
        public RaceSelectionTests(ITestOutputHelper output) { _output = output; }

        [Fact]
        public void FreePlayListsTheRacesOfTheChosenRaceMode()
        {
            Engine.Reset();
            if (Directory.Exists(Application.persistentDataPath)) Directory.Delete(Application.persistentDataPath, true);
            PlayerPrefs.DeleteAll();
            // A fresh launch: the static constructors' hook runs again (the update manager that runs the game's
            // coroutines), and the title screen queues its press-start menu, as on its first start in a process.
            const System.Reflection.BindingFlags Static = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
            typeof(StaticConstructorAttribute).GetField("_initialized", Static).SetValue(null, false);
            typeof(TitleScreenModule).GetField("_firstInitialization", Static).SetValue(null, true);
            Application.LogCallback onLog = (condition, stackTrace, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error) _errors.Add(type + ": " + condition + (type == LogType.Exception ? "\n" + string.Join("\n", stackTrace.Split('\n'), 0, Math.Min(4, stackTrace.Split('\n').Length)) : ""));
            };
            Application.logMessageReceived += onLog;
            try
            {
                IBootSequence boot = null;
                Drasario.Player.Assets.Register();
                Drasario.Player.TitleScreen.Register();
                Engine.RegisterScene(Project.RootManagerScenePath, scene => Drasario.Player.RootScene.Build(component => { boot = (IBootSequence)component; }));
                InputSystem.AddDevice<Keyboard>();
                Engine.Start(typeof(RootManager).Assembly);
                Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return boot != null && boot.IsFinished; }, 3000), "boot stopped at " + boot?.CurrentStep?.Name + "\n" + string.Join("\n", _errors));
                Focused<PressStartMenuContext>();

                var press = (PressStartMenu)Focused<PressStartMenuContext>().Handler;
                press.OnButtonStartPressed();
                var title = (TitleScreenMenu)Focused<TitleScreenMenuContext>().Handler;
                Engine.RunFrames(10);
                title.OnButtonFreePlayPressed();
                var playMode = (PlayModeSelectionMenu)Focused<PlayModeSelectionMenuContext>().Handler;
                playMode.OnPlayModeSelected(false);
                var raceMode = (RaceModeSelectionMenu)Focused<RaceModeSelectionMenuContext>().Handler;
                Press<Drasario.GCU3.GameModes.Modules.RaceSelectionData.RaceModeSelectionDataElement>(raceMode);
                var race = (RaceSelectionMenu)Focused<RaceSelectionMenuContext>().Handler;
                // The free play lists the race of the database: the classic race on the track in France.
                var listed = new List<int>();
                foreach (ItemButton b in race.GetComponentsInChildren<ItemButton>(true))
                {
                    if (b.ItemButtonData is Drasario.GCU3.GameModes.Modules.RaceSelectionData.RaceSelectionDataElement element) listed.Add((int)element.Race.TrackUID);
                }
                Assert.Equal(new[] { Drasario.Player.RaceSelection.Track }, listed);
                Press<Drasario.GCU3.GameModes.Modules.RaceSelectionData.RaceSelectionDataElement>(race);
                var settings = (RaceSettingsMenu)Focused<RaceSettingsMenuContext>().Handler;
                settings.OnButtonConfirmPressed();
                var vehicles = (VehicleSelectionMenu)Focused<VehicleSelectionMenuContext>().Handler;
                Engine.RunFrames(10);
                var models = new List<int>();
                foreach (ItemButton b in vehicles.GetComponentsInChildren<ItemButton>(true))
                {
                    if (b.ItemButtonData is Drasario.GCU3.GameModes.Modules.RaceSelectionData.VehicleSelectionDataElement element) models.Add((int)element.VehicleSaveData.ModelDescUniqueID);
                }
                Assert.Equal(new[] { 5101, 5102 }, models);
                // Backed out of once: the choice is cancelled.
                MenuContextManager.Instance.Back();
                Engine.RunFrames(10);
                Assert.IsType<RaceSelectionMenuContext>(MenuContextManager.Instance.GetLastContext());
                Press<Drasario.GCU3.GameModes.Modules.RaceSelectionData.RaceSelectionDataElement>(race);
                ((RaceSettingsMenu)Focused<RaceSettingsMenuContext>().Handler).OnButtonConfirmPressed();
                Focused<VehicleSelectionMenuContext>();
                Engine.RunFrames(10);
                Press<Drasario.GCU3.GameModes.Modules.RaceSelectionData.VehicleSelectionDataElement>(vehicles);
                ((ModalConfirmMenu)Focused<ModalConfirmMenuContext>().Handler).OnYesButtonPressed();
                Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return GameModeManager.Instance.CurrentGameMode is Drasario.GCU3.RaceMode.ClassicRaceMode; }, 1200);
                Engine.RunFrames(60);
                _output.WriteLine("after press: " + MenuContextManager.Instance.GetLastContext()?.GetType().Name + " mode " + GameModeManager.Instance.CurrentGameMode?.GetType().Name + " " + GameModeManager.Instance.CurrentGameMode?.CurrentState);
                _output.WriteLine(string.Join("\n", _errors));
            }
            finally
            {
                Application.logMessageReceived -= onLog;
            }
        }

        /// <summary>Presses the menu's first item button holding data of the type, as a click on it does.</summary>
        private void Press<T>(Component menu)
        {
            ItemButton button = null;
            foreach (ItemButton b in menu.GetComponentsInChildren<ItemButton>(true)) if (b.ItemButtonData is T) { button = b; break; }
            Assert.True(button != null, "no " + typeof(T).Name + " button in " + menu.name);
            button.OnButtonPressed();
        }

        private MenuContext Focused<T>() where T : MenuContext
        {
            MenuContext found = null;
            bool ok = Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); found = MenuContextManager.Instance.FindContext(typeof(T)); return found != null; }, 600);
            Assert.True(ok, typeof(T).Name + " not shown; focused: " + MenuContextManager.Instance.ContextList?.Length + "\n" + string.Join("\n", _errors));
            return found;
        }
    }
}
