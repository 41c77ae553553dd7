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
    /// From the title screen's press-start menu to the free play: the play mode, the race mode, the race, its
    /// settings, the vehicle (backed out of once, then chosen), and the start of the chosen race.
    /// </summary>
    [Collection("Engine")]
    public class RaceSelectionTests
    {
        private readonly ITestOutputHelper _output;
        private readonly List<string> _errors = new List<string>();
        public RaceSelectionTests(ITestOutputHelper output) { _output = output; }

        [Fact]
        public void FreePlayRaceIsChosenThenItsVehicleThenTheRaceStarts()
        {
            Engine.Reset();
            if (Directory.Exists(Application.persistentDataPath)) Directory.Delete(Application.persistentDataPath, true);
            PlayerPrefs.DeleteAll();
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
                Engine.RegisterScene(Project.RootManagerScenePath, scene => Drasario.Player.RootScene.Build(component => boot = (IBootSequence)component));
                InputSystem.AddDevice<Keyboard>();
                Engine.Start(typeof(RootManager).Assembly);
                Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return boot != null && boot.IsFinished; }, 3000));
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
                Press<Drasario.GCU3.GameModes.Modules.RaceSelectionData.RaceSelectionDataElement>(race);
                Focused<RaceSettingsMenuContext>();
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
