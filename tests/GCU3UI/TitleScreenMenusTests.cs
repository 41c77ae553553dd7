using System;
using System.IO;
using System.Linq;
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The title screen's menus from the start, as the player builds them: press start, the title menu and its
    /// entries, the options menu (a volume that is changed is applied and saved, and the next run starts with
    /// it; each tab reached with e, q and the shoulders, and one setting of each panel changed and saved, as
    /// player/input/options-tabs.txt does), driven by the keys of the keyboard and a gamepad's buttons, read
    /// through the game's input actions and UI input module.
    /// </summary>
    [Collection("Engine")]
    public class TitleScreenMenusTests
    {
        private const string MusicVolume = "vca:/Other-Music-Volume";

        internal static MenuContext Focused() => MenuContextManager.HasInstance ? MenuContextManager.Instance.GetLastContext() : null;

        internal static GameObject Selected() => EventSystem.current?.currentSelectedGameObject;

        /// <summary>A key of the keyboard (or a control of the kind named) pressed on the next frame and released on
        /// the one after, as the player plays an input file's line.</summary>
        internal static void Press(string key, string kind = "key")
        {
            // A file of this press's own: other test runs on the machine write theirs at the same time.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, $"{Time.frameCount + 1} {kind} {key}\n");
            Drasario.Player.InputScript script = Drasario.Player.InputScript.Load(file);
            File.Delete(file);
            script.Connect();
            Engine.RunFrames(3);
        }

        internal static string[] Texts(Component menu) =>
            menu.GetComponentsInChildren<TMP_Text>(false).Where(t => t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text).ToArray();

        /// <summary>The options panel that its tab shows.</summary>
        private static string Panel() =>
            Assert.Single(((Component)Focused().Handler).transform.Find("Panels").Cast<Transform>(), panel => panel.gameObject.activeSelf).name;

        private static float Volume(string vca)
        {
            RuntimeManager.GetVCA(vca).getVolume(out float volume);
            return volume;
        }

        [Fact]
        public void OptionsChangedOnEachTabAreAppliedSavedAndKeptByTheNextRun()
        {
            // First run: press start, then the title menu's settings entry opens the options menu.
            using var run = new TitleScreenRun();
            Assert.Equal(new[] { "PRESS START" }, Texts((Component)Focused().Handler));
            Press("enter");
            // On a fresh save the account menu shows first (its e-mail form); down twice to skip, which ends it.
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return Focused()?.Handler is Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu; }, 600));
            Press("downArrow");
            Press("downArrow");
            Press("enter");
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return Focused() is TitleScreenMenuContext; }, 600));
            var titleMenu = (TitleScreenMenu)Focused().Handler;
            Assert.Equal(new[] { "CAREER", "FREE PLAY", "SETTINGS", "CREDITS", "QUIT GAME" }, Texts(titleMenu));
            Engine.RunFrames(6); // the title menu ignores presses for its first frames
            Press("downArrow");
            Press("downArrow");
            Assert.Equal("SettingsButton", Selected().name);
            Press("enter");
            Assert.IsType<OptionsMenuContext>(Focused());
            var options = (OptionsMenu)Focused().Handler;
            Assert.Contains("MUSIC", Texts(options));
            Assert.Equal(1f, Volume(MusicVolume));
            string optionsSave = Path.Combine(Application.persistentDataPath, "Options.bin");
            var preset = GCU3SaveStrategy.Instance.GetModule<GCU3GraphicsSaveModule>().GraphicsSaveData.Preset.QualityPreset;
            DateTime savedBefore = File.GetLastWriteTimeUtc(optionsSave);

            // The music volume goes one step down, and closing the menu applies and saves it.
            Press("downArrow");
            Press("downArrow");
            Assert.Equal("Slider", Selected().name);
            Assert.Equal("MusicVolume", Selected().transform.parent.name);
            Press("leftArrow");
            Assert.Equal("90 %", Selected().transform.parent.Find("Value").GetComponent<TMP_Text>().text);

            // e goes to each next tab; one setting of each panel changes, and each panel saves when its tab is left.
            Press("e");
            Assert.Equal("GamePanel", Panel());
            Press("rightArrow"); // the braking assist, one step up
            Press("e");
            Assert.Equal("VideoPanel", Panel());
            var qualityPreset = options.transform.Find("Panels/VideoPanel/QualityPreset/Selector").GetComponent<OptionSelector>();
            Press("leftArrow"); // the graphics quality, one preset down, reverted with the gamepad's north button
            Assert.Equal((int)preset - 1, qualityPreset.CurrentIndex);
            Press("buttonNorth", "gamepad");
            Assert.Equal((int)preset, qualityPreset.CurrentIndex);
            Press("leftArrow"); // down again, applied with the west button
            Press("buttonWest", "gamepad");
            Press("e");
            Assert.Equal("AccessibilityPanel", Panel());
            Press("downArrow");
            Press("rightArrow"); // imperial units
            Press("e");
            Assert.Equal("GamepadPanel", Panel());
            Press("rightArrow"); // vibrations off
            Press("e");
            Assert.Equal("WheelPanel", Panel());
            Press("rightArrow"); // the steering dead zone, one step up
            Press("e");
            Assert.Equal("KeyboardPanel", Panel());
            Press("rightShoulder", "gamepad");
            Assert.Equal("AudioPanel", Panel());
            Press("q");
            Assert.Equal("KeyboardPanel", Panel());
            Press("escape");
            Assert.IsType<TitleScreenMenuContext>(Focused());
            Assert.False(options.Enabled);
            Assert.Equal(0.9f, Volume(MusicVolume), 3);
            Assert.True(File.GetLastWriteTimeUtc(optionsSave) > savedBefore);

            // The graphics mode selection (its prefab's menu) confirmed with Quality docked and Performance handheld: both saved.
            var prefab = new GameObject("GraphicsModeSelectionMenu");
            prefab.SetActive(false);
            var modes = (GraphicsModeSelectionMenu)Drasario.Player.TitleScreen.HiddenMenu(prefab, typeof(GraphicsModeSelectionMenu).FullName);
            ((OptionSelector)Drasario.Player.SceneFile.Get(modes, "_dockedGraphicsOptionSelector")).Initialize(new[] { "PERFORMANCE", "QUALITY" }, 1);
            ((OptionSelector)Drasario.Player.SceneFile.Get(modes, "_handheldGraphicsOptionSelector")).Initialize(new[] { "PERFORMANCE", "BALANCED" }, 0);
            modes.ValidateGraphicsOption();
            Engine.RunFrames(10);

            // Next run: the save of the first is loaded and the volume applied before any menu opens.
            run.NextRun();
            Assert.Equal(0.9f, Volume(MusicVolume), 3);
            GCU3OptionsSaveData saved = GCU3SaveStrategy.Instance.GetModule<GCU3OptionsSaveModule>().OptionsSaveData;
            Assert.Equal(0.4f, saved.GameSaveData.AssistanceBraking);
            Assert.Equal(GCU3UnitSystem.Imperial, saved.AccessibilitySaveData.CurrentUnitSystem);
            Assert.False(saved.ControlSaveData.EnableGamepadVibrations);
            Assert.Equal(0.05f, saved.ControlSaveData.RacingWheelSettings.SteeringDeadZone, 3);
            GCU3GraphicsSaveData graphics = GCU3SaveStrategy.Instance.GetModule<GCU3GraphicsSaveModule>().GraphicsSaveData;
            Assert.Equal(preset - 1, graphics.Preset.QualityPreset);
            Assert.Equal((Drasario.GCU3.Graphics.GCU3GraphicsPreset.GraphicsModeOption.Quality, Drasario.GCU3.Graphics.GCU3GraphicsPreset.GraphicsModeOption.Performance),
                (graphics.GraphicsMode, graphics.HandheldGraphicsMode));
            Assert.Empty(run.Exceptions);
        }

        /// <summary>The title menu's QUIT GAME (player/input/quit.txt): the game quits the application with exit code 0,
        /// and the engine shuts down at the end of that frame (every object destroyed).</summary>
        [Fact]
        public void QuitGameQuitsTheApplication()
        {
            using var run = new TitleScreenRun();
            run.Key("enter");
            // On a fresh save the account menu shows first (its e-mail form); down twice to skip, which ends it.
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu>() != null));
            run.Key("downArrow");
            run.Key("downArrow");
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null));
            Engine.RunFrames(6); // the title menu ignores presses for its first frames
            for (int i = 0; i < 4; i++) run.Key("downArrow");
            Assert.Equal("QuitGameButton", Selected().name);
            run.Key("enter");
            Assert.True(Engine.QuitRequested);
            Assert.Equal(0, Engine.ExitCode);
            Assert.False(RootManager.IsReady());
            Assert.Empty(run.Exceptions);
        }
    }
}
