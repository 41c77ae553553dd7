// The store content's claim menu prefab, built in code as the prefab file would hold it: the menu that shows the
// reward of a downloadable content the player owns, with its parts wired blank.
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Menus
{
    public static class StoreContent
    {
        public static void Build(GameObject root)
        {
            Add(root, "UnityEngine.Canvas");
            TitleScreen.HiddenMenu(root, "Drasario.GCU3.UI.StoreContentItemClaimMenu");
        }
    }
}
