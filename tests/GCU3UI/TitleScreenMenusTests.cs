using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Drasario.Common;
using Drasario.Core.Boot;
using Drasario.Core.UI;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.UI;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The title screen's menus from the start, as the player builds them: press start, the title menu and its
    /// entries, the options menu (a volume that is changed is applied and saved, and the next run starts with
    /// it), driven as the UI input module drives them (submit and moves to the selected object, cancel to the
    /// focused menu).
    /// </summary>
    [Collection("Engine")]
    public class TitleScreenMenusTests
    {
        private const string MusicVolume = "vca:/Other-Music-Volume";

        /// <summary>Boots the game as a new run of the player (the save of an earlier run kept) to the press-start menu.</summary>
        internal static void BootToPressStart(List<string> exceptions)
        {
            Engine.Reset();
            // A new process (the statics that an earlier boot of this one set are set anew): the load hook runs the
            // static constructors again (the update manager that runs the game's coroutines), and the title screen's
            // first start shows the press-start menu again.
            typeof(StaticConstructorAttribute).GetField("_initialized", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            typeof(TitleScreenModule).GetField("_firstInitialization", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
            Application.logMessageReceived += (condition, stackTrace, type) =>
            {
                if (type == LogType.Exception) exceptions.Add(condition + "\n" + stackTrace);
            };
            IBootSequence boot = null;
            Drasario.Player.Assets.Register();
            Drasario.Player.TitleScreen.Register();
            Engine.RegisterScene(Project.RootManagerScenePath, scene => Drasario.Player.RootScene.Build(component => boot = (IBootSequence)component));
            InputSystem.AddDevice<Keyboard>();
            Engine.Start(typeof(RootManager).Assembly);
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return boot != null && boot.IsFinished; }, 3000));
            Assert.True(Engine.RunUntil(() => Focused() is PressStartMenuContext, 600));
        }

        internal static MenuContext Focused() => MenuContextManager.HasInstance ? MenuContextManager.Instance.GetLastContext() : null;

        internal static GameObject Selected() => EventSystem.current?.currentSelectedGameObject;

        internal static void Submit()
        {
            ExecuteEvents.Execute(Selected(), new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
            Engine.RunFrames(2);
        }

        internal static void Move(MoveDirection direction)
        {
            ExecuteEvents.Execute(Selected(), new AxisEventData(EventSystem.current) { moveDir = direction }, ExecuteEvents.moveHandler);
            Engine.RunFrames(2);
        }

        internal static void Cancel()
        {
            ExecuteEvents.Execute(((Component)Focused().Handler).gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.cancelHandler);
            Engine.RunFrames(2);
        }

        internal static string[] Texts(Component menu) =>
            menu.GetComponentsInChildren<TMP_Text>(false).Where(t => t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text).ToArray();

        private static float Volume(string vca)
        {
            RuntimeManager.GetVCA(vca).getVolume(out float volume);
            return volume;
        }

        [Fact]
        public void MusicVolumeChangedInTheOptionsIsAppliedSavedAndKeptByTheNextRun()
        {
            if (Directory.Exists(Application.persistentDataPath)) Directory.Delete(Application.persistentDataPath, true);
            PlayerPrefs.DeleteAll();
            var exceptions = new List<string>();

            // First run: press start, then the title menu's settings entry opens the options menu.
            BootToPressStart(exceptions);
            Assert.Equal(new[] { "PRESS START" }, Texts((Component)Focused().Handler));
            Submit();
            Assert.True(Engine.RunUntil(() => Focused() is TitleScreenMenuContext, 60));
            var titleMenu = (TitleScreenMenu)Focused().Handler;
            Assert.Equal(new[] { "CAREER", "FREE PLAY", "SETTINGS", "CREDITS", "QUIT GAME" }, Texts(titleMenu));
            Engine.RunFrames(6); // the title menu ignores presses for its first frames
            Move(MoveDirection.Down);
            Move(MoveDirection.Down);
            Assert.Equal("SettingsButton", Selected().name);
            Submit();
            Assert.IsType<OptionsMenuContext>(Focused());
            var options = (OptionsMenu)Focused().Handler;
            Assert.Contains("MUSIC", Texts(options));
            Assert.Equal(1f, Volume(MusicVolume));
            string optionsSave = Path.Combine(Application.persistentDataPath, "Options.bin");
            DateTime savedBefore = File.GetLastWriteTimeUtc(optionsSave);

            // The music volume goes one step down, and closing the menu applies and saves it.
            Move(MoveDirection.Down);
            Move(MoveDirection.Down);
            Assert.Equal("Slider", Selected().name);
            Assert.Equal("MusicVolume", Selected().transform.parent.name);
            Move(MoveDirection.Left);
            Assert.Equal("90 %", Selected().transform.parent.Find("Value").GetComponent<TMP_Text>().text);
            Cancel();
            Assert.IsType<TitleScreenMenuContext>(Focused());
            Assert.False(options.Enabled);
            Assert.Equal(0.9f, Volume(MusicVolume), 3);
            Assert.True(File.GetLastWriteTimeUtc(optionsSave) > savedBefore);

            // Next run: the save of the first is loaded and the volume applied before any menu opens.
            BootToPressStart(exceptions);
            Assert.Equal(0.9f, Volume(MusicVolume), 3);
            Assert.Empty(exceptions);
        }
    }
}
