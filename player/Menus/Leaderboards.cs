// The leaderboard menu's prefab, built in code as the prefab file would hold it: the menu with its podium and
// around-player panels, its leaderboard and error roots, its texts, and the leaderboard item prefab it loads by
// its GUID (an item with its texts and button, blank).
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Menus
{
    public static class Leaderboards
    {
        private const string ItemPath = "Assets/GCU3/Prefabs/UI/Leaderboard/LeaderboardItem.prefab";

        public static void Build(GameObject root)
        {
            Add(root, "UnityEngine.Canvas");
            Prefab(ItemPath, item => AddWired(item, "Drasario.GCU3.UI.LeaderboardItem", 3), true);
            TitleScreen.HiddenMenu(root, "Drasario.GCU3.UI.LeaderboardMenu", ("_leaderboardItemAsset", Guid(ItemPath)));
        }
    }
}
