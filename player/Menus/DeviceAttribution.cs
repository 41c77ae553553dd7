// The split screen's device attribution menu (DeviceAttributionMenu, in the title screen's menus container),
// built in code as the prefab file would hold it: the menu, hidden until the game shows it, holding the device
// attribution UI (DeviceAttributionUIHandler) with its title (or the localized prompt to connect a device), each
// player's attribution (P1; P2 in its own window), the ghost button that holds the selection while a player has
// no device, and the next button, whose click calls the menu's SwitchToNextMenu as the inspector binds it. The
// attribution UI is shown when its object is (the device connection events it holds call its Show, as the
// inspector binds them). Art is blank.
using UnityEngine;
using static Drasario.Player.SceneFile;
using static Drasario.Player.Menus.MenuParts;

namespace Drasario.Player.Menus
{
    public static class DeviceAttribution
    {
        public static Component Build(GameObject root)
        {
            GameObject menu = Obj("DeviceAttributionMenu", root.transform, true);
            Component handler = Add(menu, "Drasario.GCU3.UI.DeviceAttributionMenu");
            GameObject ui = Obj("DeviceAttributionUI", menu.transform, true);
            Component attribution = Add(ui, "Drasario.GCU3.UI.DeviceAttributionUIHandler");
            Add(ui, "Drasario.Core.Inputs.UnityEventsDeviceConnected", ("_onDeviceConnected", Click(attribution, "Show")), ("_onDeviceDisconected", Click(attribution, "Show")));
            GameObject title = Obj("Title", ui.transform, true);
            GameObject window = Obj("Player2Window", ui.transform, true);
            Component ghost = Add(Obj("GhostButton", ui.transform, true), "Drasario.CoreUI.StateFulButton");
            GameObject next = Obj("NextButton", ui.transform, true);
            Text(next, "Label", "NEXT");
            Set(attribution,
                ("_playersAttributionsUI", new object[] { Player(ui, 0), Player(window, 1) }),
                ("_nextButton", Add(next, "Drasario.CoreUI.StateFulButton", ("m_OnClick", Click(handler, "SwitchToNextMenu")))),
                ("_ghostButton", ghost),
                ("_missingDevicePopupTitle", Add(title, "Drasario.GCU3.Inputs.MissingDevicePopupTitle",
                    ("_titleTmp", Text(title, "Text", "DEVICES")), ("_platformedConnectDeviceText", ConnectDeviceText(title)))),
                ("_player2DeviceAttributionWindow", window));
            return TitleScreen.HiddenMenu(menu, "Drasario.GCU3.UI.DeviceAttributionMenu", ("_defaultSelectable", ghost));
        }

        /// <summary>The prompt to connect a device, shown while a player has none: a localized text.</summary>
        private static Component ConnectDeviceText(GameObject title)
        {
            Component text = Text(title, "ConnectDevice", "");
            Add(text.gameObject, "Drasario.Core.UI.LocalizedTextMeshPro");
            return Add(text.gameObject, "Drasario.GCU3.UI.PlatformedLocalizedTextMeshPro", ("_defaultString", F(("_identifier", "DEVICE_ATTRIBUTION_CONNECT"))));
        }

        /// <summary>A player's attribution under the parent, with its player text.</summary>
        private static Component Player(GameObject parent, int id)
        {
            GameObject player = Obj("Player" + (id + 1), parent.transform, true);
            return Add(player, "Drasario.GCU3.UI.DeviceAttributionUI", ("_playerId", id), ("_playerText", Text(player, "PlayerText", "")));
        }
    }
}
