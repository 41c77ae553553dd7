// The classic race's menus, built in code as their prefab files would hold them (art blank): the intro cinematic and its
// menu (a skip button), the countdown (its director plays the countdown's timeline, four seconds), the race HUD, the
// across-the-line banner (its director plays a flash, two seconds), the end of race with its leaderboard (a row per
// racer: rank, name, vehicle, time) and its continue button, and the free race's end with its buttons (retry, race
// selection, title screen, performance shop); each button's click calls the menu's handler as the inspector binds it.
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using UnityEngine.StandIn;
using Drasario.Player.Menus;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class RaceMenus
    {
        public static void Countdown(GameObject root)
        {
            Component menu = TitleScreen.HiddenMenu(root, "Drasario.GCU3.Race.UI.RaceCountDownMenu");
            ((PlayableDirector)Get(menu, "_playableDirector")).playableAsset = Timeline("Countdown", 4.0);
        }

        /// <summary>The path of the race's intro cinematic, which France's track names (RaceData.Tracks).</summary>
        public const string CinematicIntroPath = "Assets/GCU3/Prefabs/Race/RaceCinematicIntro_France.prefab";

        /// <summary>The race's intro cinematic, loaded by the GUID of its path: its director plays a blank timeline of three
        /// seconds (its shots and camera tracks are art, none here).</summary>
        public static void CinematicIntro() => Prefab(CinematicIntroPath, root => ((PlayableDirector)Get(
            AddWired(root, "Drasario.GCU3.RaceMode.RaceCinematicIntro", 1), "_playableDirector")).playableAsset = Timeline("RaceCinematicIntro", 3.0));

        /// <summary>The intro's menu: its skip button (selected: submit presses it), whose click skips the intro.</summary>
        public static void CinematicIntroMenu(GameObject root)
        {
            Component menu = TitleScreen.HiddenMenu(root, "Drasario.GCU3.Race.UI.RaceCinematicIntroMenu");
            Set(menu, ("_defaultSelectable", MenuParts.Button(root, "SkipButton", "SKIP", menu, "OnSkipButtonPressed")));
        }

        /// <summary>The user's HUD (the racer view's UI), hidden until the countdown ends.</summary>
        public static void Hud(GameObject root) => TitleScreen.HiddenMenu(root, "Drasario.GCU3.Race.UI.GCU3RaceHudMenu");

        public static void AcrossTheLine(GameObject root)
        {
            GameObject text = Obj("FinishedText", root.transform, true);
            Add(text, "TMPro.TextMeshProUGUI");
            TitleScreen.HiddenMenu(root, "Drasario.GCU3.UI.AcrossTheLineMenu",
                ("_localizedTextMeshes", new object[] { Add(text, "Drasario.Core.UI.LocalizedTextMeshPro") }),
                ("_flashTimeline", Timeline("Flash", 2.0)), ("_noFlashTimeline", Timeline("NoFlash", 2.0)));
        }

        public static void ClassicRaceEnd(GameObject root)
        {
            Component menu = Add(root, "Drasario.GCU3.ClassicRaceEndMenu");
            GameObject leaderboard = Obj("Leaderboard", root.transform, true);
            Component trackName = MenuParts.Text(root, "TrackName", "");
            Button next = MenuParts.Button(root, "ContinueButton", "CONTINUE", menu, "Hide");
            TitleScreen.HiddenMenu(root, "Drasario.GCU3.ClassicRaceEndMenu", ("_defaultSelectable", next),
                ("_leaderboard", Add(leaderboard, "Drasario.GCU3.Race.UI.EndRaceLeaderboardUI",
                    ("_itemsParent", Obj("Items", leaderboard.transform, true).transform), ("_itemPrefab", LeaderboardItem()))),
                ("_trackNameLocalizedText", Add(trackName.gameObject, "Drasario.Core.UI.LocalizedTextMeshPro")));
        }

        /// <summary>A row of the end of race's leaderboard: its texts, and the vehicle's category.</summary>
        private static Component LeaderboardItem()
        {
            Component item = null;
            Engine.CreatePrefab("EndRaceLeaderboardItem", root => item = AddWired(root, "Drasario.GCU3.Race.UI.EndRaceLeaderboardItem", 3), true);
            return item;
        }

        public static void FreeRaceEnd(GameObject root)
        {
            Component menu = Add(root, "Drasario.GCU3.UI.FreeRaceEndMenu");
            // The buttons are under a child of their own: showing the menu activates its children, not the buttons it hid.
            GameObject buttons = Obj("Buttons", root.transform, true);
            Button retry = MenuParts.Button(buttons, "RetryButton", "RETRY", menu, "OnRetryButtonPressed");
            Button raceSelection = MenuParts.Button(buttons, "RaceSelectionButton", "RACE SELECTION", menu, "OnRaceSelectionButtonPressed");
            Button title = MenuParts.Button(buttons, "ReturnToTitleScreenButton", "TITLE SCREEN", menu, "OnReturnToTitleScreenButtonPressed");
            Button shop = MenuParts.Button(buttons, "ReturnToPerformanceShopButton", "PERFORMANCE SHOP", menu, "OnReturnToPerformanceShopButtonPressed");
            MenuParts.Column(retry, raceSelection, title, shop);
            TitleScreen.HiddenMenu(root, "Drasario.GCU3.UI.FreeRaceEndMenu", ("_defaultSelectable", raceSelection),
                ("_raceSelectionButton", raceSelection.gameObject), ("_returnToPerformanceShopButton", shop.gameObject),
                ("_returnToTitleScreenButton", title.gameObject));
        }

        /// <summary>A timeline of the given length (its tracks are art: nothing to play here).</summary>
        public static TimelineAsset Timeline(string name, double seconds)
        {
            var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
            timeline.name = name;
            timeline.durationMode = TimelineAsset.DurationMode.FixedLength;
            timeline.fixedDuration = seconds;
            return timeline;
        }
    }
}
