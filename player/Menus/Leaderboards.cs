// The leaderboard menu's prefab, built in code as the prefab file would hold it: the menu with its podium and
// around-player panels, its leaderboard and error roots, its texts (the error's localized text), the vehicle categories it
// shows (the vehicle catalog's one) and the leaderboard item prefab it loads by its GUID (an item with its texts and
// button, blank). And the leaderboards' data: the store's leaderboard settings that the boot reads (the Steam
// leaderboard of the time attack race, by its reference), and the GCU3 leaderboards database that the database
// manager holds (the time attack race -> its leaderboard's name, the vehicle category -> its suffix).
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Menus
{
    public static class Leaderboards
    {
        private const string ItemPath = "Assets/GCU3/Prefabs/UI/Leaderboard/LeaderboardItem.prefab";

        /// <summary>The time attack race's leaderboard: its name and its vehicle category's suffix.</summary>
        public const string RaceName = "TimeAttackFrance", CategorySuffix = "Open";

        public static void Build(GameObject root)
        {
            Add(root, "UnityEngine.Canvas");
            Prefab(ItemPath, item => AddWired(item, "Drasario.GCU3.UI.LeaderboardItem", 3), true);
            TitleScreen.HiddenMenu(root, "Drasario.GCU3.UI.LeaderboardMenu", ("_leaderboardItemAsset", Guid(ItemPath)),
                ("_vehicleCategoryIdList", new object[] { VehicleData.Category }),
                ("_basicErrorText", F(("_identifier", "LEADERBOARD_ERROR"))), ("_notLoginErrorText", F(("_identifier", "LEADERBOARD_NOT_SIGNED_IN"))));
            foreach (Component text in root.GetComponentsInChildren(Find("Drasario.Core.UI.LocalizedTextMeshPro"), true)) Add(text.gameObject, "TMPro.TextMeshProUGUI");
        }

        /// <summary>The store's leaderboard settings (Steam's): the time attack race's leaderboard, by its reference.</summary>
        public static ScriptableObject Settings() => Asset("Drasario.Store.Leaderboard.LeaderboardSettingsSerializedDatabase",
            ("_leaderboardSettings", new[] { New("Drasario.Store.Leaderboard.Steam.SteamSerializedLeaderboardSettings", ("_storeReferences", new object[]
                { F(("_reference", RaceName + CategorySuffix), ("_name", RaceName + CategorySuffix)) })) }));

        /// <summary>The GCU3 leaderboards database: the store's settings, the time attack race's leaderboard and the category's suffix.</summary>
        public static ScriptableObject Database(ScriptableObject settings, ScriptableObject freePlayRaceListSettings) => Asset("Drasario.GCU3.GCU3LeaderboardsDatabase",
            ("_leaderboardSettingsDatabase", settings), ("_freePlayRaceSettings", freePlayRaceListSettings),
            ("_raceLeaderboardEntryList", new object[] { F(("_raceDescriptionId", Modes.TimeAttackRace), ("_leaderboardName", RaceName)) }),
            ("_categoryLeaderboardEntryList", new object[] { F(("_vehicleCategoryId", VehicleData.Category), ("_leaderboardName", CategorySuffix)) }));
    }
}
