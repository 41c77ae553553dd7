// The free play's other race modes (countdown, duel, time attack, gentle run, free roaming), as their files hold
// them: each mode's rule in the game mode manager's rules set, its scene (the race mode scene that every mode's is,
// ClassicRaceScene.Register, with the mode's own parameters and end menu), its race in Database.db (the track in
// France, its setup that mode's), and its place in the free play's race list, race mode lists and race mode UI
// settings. The end menus are blank art with the texts the menus fill and a continue button (its click hides the menu);
// the duel's HUD has its life bars.
using UnityEngine;
using UnityEngine.UI;
using Drasario.Player.Menus;
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class Modes
    {
        /// <summary>Each mode: its name (its scene is name + "RaceMode"), its id (GCU3SpecificGameModes), its game mode's type,
        /// its race's id in Database.db and that race's setup with its fields.</summary>
        public static readonly (string name, int id, string type, int race, string setup, (string, object)[] fields)[] All =
        {
            ("Countdown", 60, "Drasario.GCU3.Race.CountdownRaceMode", 4002, "Drasario.GCU3.Catalogs.CountdownRaceModeSetup", new (string, object)[] { ("_targetTime", 50f) }),
            ("Duel", 64, "Drasario.GCU3.Race.DuelRaceMode", 4003, "Drasario.GCU3.DuelRaceModeSetup", new (string, object)[] { ("_iaVehiclePresetBankId", Opponents.Bank) }),
            ("TimeAttack", 65, "Drasario.GCU3.RaceMode.TimeAttackRaceMode", TimeAttackRace, "Drasario.GCU3.Catalogs.TimeAttackRaceModeSetup", new (string, object)[0]),
            ("GentleRun", 66, "Drasario.GCU3.Race.GentleRunRaceMode", 4005, "Drasario.GCU3.Catalogs.GentleRunRaceModeSetup",
                new (string, object)[] { ("_scoreToReachInSolo", 2000), ("_scoreToReachInSplitScreen", 2000) }),
            ("FreeRoaming", 67, "Drasario.GCU3.Race.FreeRoamingRaceMode", 4006, "Drasario.GCU3.Catalogs.FreeRoamingRaceModeSetup", new (string, object)[0]),
        };

        /// <summary>The time attack's race, which has a leaderboard (Menus.Leaderboards).</summary>
        public const int TimeAttackRace = 4004;

        public static Fields Mode(int id) => F(("_internalValue", id));

        /// <summary>The game mode manager's rule for each mode: its game mode's scene.</summary>
        public static object[] Rules() => System.Array.ConvertAll(All, m => (object)F(("_mode", Mode(m.id)), ("_attachedScenes", new object[] { m.name + "RaceMode" })));

        /// <summary>The race modes that free play lists, the classic race first.</summary>
        public static object[] List(Fields classic) => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Prepend(
            System.Array.ConvertAll(All, m => (object)Mode(m.id)), classic));

        /// <summary>The races that free play lists, the classic race's first, the highway race (Traffic) last.</summary>
        public static object[] Races(int classic) => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Append(System.Linq.Enumerable.Prepend(
            System.Array.ConvertAll(All, m => (object)m.race), (object)classic), Traffic.HighwayRace));

        /// <summary>Each mode's name and objective, as the race mode UI settings show them.</summary>
        public static object[] UISettings(object classic) => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Prepend(System.Array.ConvertAll(All, m =>
            (object)F(("_gamemode", Mode(m.id)), ("_localizedRaceModeName", F(("_identifier", "RACEMODE_" + m.name.ToUpperInvariant()))),
                ("_objectiveLocalizedText", F(("_identifier", "RACEMODE_" + m.name.ToUpperInvariant() + "_OBJECTIVE"))))), classic));

        /// <summary>Each mode's race on the track in France (Database.db).</summary>
        public static object[] RaceDescriptions() => System.Array.ConvertAll(All, m => Description("Drasario.GCU3.Catalogs.RaceDescription",
            ("_uniqueId", m.race), ("_editorName", m.name), ("_trackUID", RaceSelection.Track), ("_racePlacementProvider", RaceCourse.Grid()),
            ("_raceSetup", F(("_raceModeSetup", New(m.setup, m.fields))))));

        /// <summary>Each mode's scene: the race mode scene with the mode's end menu and its own parameters.</summary>
        public static void RegisterScenes()
        {
            foreach (var mode in All)
            {
                string name = mode.name;
                ClassicRaceScene.Register(name + "RaceMode", mode.type, () => Own(name));
            }
        }

        private static (string, object)[] Own(string name)
        {
            switch (name)
            {
                case "Countdown": return new[] { End("CountdownRaceEndMenu") };
                case "Duel": return new[] { End("DuelRaceEndMenu", ("_winText", Key("DUEL_WIN")), ("_loseText", Key("DUEL_LOSE")),
                    ("_greatText", Key("DUEL_GREAT")), ("_perfectText", Key("DUEL_PERFECT"))), ("_viewSettingsAssetRef", ClassicRaceScene.ViewSettings("DuelRacerViewSettings", DuelHud)) };
                case "TimeAttack": return new[] { End("TimeAttackRaceEndMenu"),
                    ("_leaderboardMenuModuleParameters", Asset("Drasario.GCU3.GameModes.LeaderboardMenuModuleParameters",
                        ("_leaderboardMenuAsset", Guid("Assets/GCU3/Prefabs/TitleScreen/LeaderboardMenu.prefab")))),
                    ("_timeAttackModuleParameters", Asset("Drasario.GCU3.RaceMode.TimeAttackModuleParameters", ("_uploadSucessMessage", Key("TIMEATTACK_UPLOAD_SUCCESS")),
                        ("_uploadErrorMessage", Key("TIMEATTACK_UPLOAD_ERROR")), ("_notConnectedMessage", Key("TIMEATTACK_NOT_CONNECTED")))) };
                case "GentleRun": return new[] { End("GentleRunRaceEndMenu"), ("_driveRatingParameters", DriveRating()) };
                default: return new (string, object)[0];
            }
        }

        /// <summary>The duel's HUD parts: its view (the time and distance texts) and a life bar for the player and one for the
        /// opponent (their sliders, name, icon and the timeline of a hit), whose life running out ends the duel.</summary>
        private static void DuelHud(GameObject root)
        {
            GameObject view = Obj("DuelView", root.transform, true);
            Component duelView = AddWired(view, "Drasario.GCU3.Race.UI.DuelViewComponent", 1, ("_timeTexts", new object[] { MenuParts.Text(view, "Time", "") }));
            foreach (bool opponent in new[] { false, true })
                AddWired(Obj(opponent ? "OpponentLifeBar" : "PlayerLifeBar", root.transform, true), "Drasario.GCU3.DuelLifeBarUI", 1,
                    ("_isOpponent", opponent), ("_duelViewComponent", duelView), ("_animTakeDamageCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f)));
        }

        private static Fields Key(string identifier) => F(("_identifier", identifier));

        /// <summary>The mode's end menu, a prefab loaded by the GUID of its path.</summary>
        private static (string, object) End(string menu, params (string, object)[] fields) => ("_endUIParameters",
            ClassicRaceScene.Parameters("Drasario.Racing.Game.RaceEndUIModuleParameters", "_endRaceUI", menu, root =>
            {
                string type = "Drasario.GCU3.UI." + menu;
                Button next = MenuParts.Button(root, "ContinueButton", "CONTINUE", Add(root, type), "Hide");
                var all = new (string, object)[fields.Length + 1];
                all[0] = ("_defaultSelectable", next);
                fields.CopyTo(all, 1);
                TitleScreen.HiddenMenu(root, type, all);
                foreach (Component text in root.GetComponentsInChildren(Find("Drasario.Core.UI.LocalizedTextMeshPro"), true)) Add(text.gameObject, "TMPro.TextMeshProUGUI");
            }));

        /// <summary>The drive rating of the gentle run: one tier, the points that speed near the vehicle's top speed earns, and
        /// those of each clean section (on roads and on highways).</summary>
        private static ScriptableObject DriveRating() => Asset("Drasario.GCU3.Game.DriveRating.DriveRatingGameModeModuleParameters",
            ("_tiers", new object[] { F(("_multiplier", 1f), ("_pointsRange", 2000f)) }),
            ("_settings", new object[] { Asset("Drasario.GCU3.Game.DriveRating.MaxVelocityDriveRatingTriggerSettings", ("_displayName", Key("DRIVERATING_MAX_VELOCITY")),
                ("_textScalingCurve", AnimationCurve.Constant(0f, 1f, 1f)),
                ("_roadRatingData", MaxVelocity()), ("_highwayRatingData", MaxVelocity())),
                Asset("Drasario.GCU3.Game.DriveRating.CleanSectionDriveRatingTriggerSettings", ("_displayName", Key("DRIVERATING_CLEAN_SECTION")),
                ("_displayNameExtension", Key("DRIVERATING_CLEAN_SECTION_COUNT")), ("_textScalingCurve", AnimationCurve.Constant(0f, 1f, 1f)),
                ("_scoringType", "OnActivation"), ("_roadRatingData", CleanSection()), ("_highwayRatingData", CleanSection())) }));

        /// <summary>Each section of the track (106 m) driven with no penalty: 200 points for each section of the run of clean ones.</summary>
        private static ScriptableObject CleanSection() => Asset("Drasario.GCU3.Game.DriveRating.CleanSectionDriveRatingTriggerData",
            ("_pointsCurve", AnimationCurve.Linear(1f, 200f, 10f, 2000f)));

        /// <summary>100 points for driving above 95 % of the top speed, read by the vehicle's velocity sensor.</summary>
        private static ScriptableObject MaxVelocity() => Asset("Drasario.GCU3.Game.DriveRating.MaxVelocityDriveRatingTriggerData",
            ("_pointsCurve", AnimationCurve.Constant(0f, 1f, 100f)), ("_velocitySensorAsset", Asset("Drasario.GCU3.Sensors.VelocitySensorAsset")));
    }
}
