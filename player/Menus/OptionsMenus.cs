// The options menus container prefab (OptionsMenusContainer), built in code as the prefab file would hold
// it: the options menu with its tab group (its tabs, and the handlers of the tab actions that select the next and
// previous tab), a panel for each tab (the audio panel, OptionPanelAudio: the six volumes, each a slider with its
// value text, from 0 to 100 % by steps of 10; the others in OptionPanels.cs), each with its scroll view and its
// first control; the pause menu with its buttons (settings, retry, give up, title screen, performance shop: a race
// opens it first); the HDR calibration menu stays a blank shell. Art is blank.
using System;
using UnityEngine;
using UnityEngine.UI;
using static Drasario.Player.SceneFile;
using static Drasario.Player.Menus.MenuParts;

namespace Drasario.Player.Menus
{
    public static class OptionsMenus
    {
        public static void Build(GameObject root)
        {
            Add(root, "UnityEngine.Canvas");
            Add(root, "Drasario.GCU3.UI.OptionsMenusContainer",
                ("_optionsMenu", OptionsMenu(root)),
                ("_optionsPauseMenu", PauseMenu(root)),
                ("_optionsHDRCalibrationMenu", TitleScreen.HiddenMenu(Obj("OptionsHDRCalibrationMenu", root.transform, true), "Drasario.GCU3.UI.OptionsHDRCalibrationMenu")));
        }

        /// <summary>The pause menu (a race opens it first): its buttons, each calling the menu's handler (the race's ones shown
        /// as the race's options parameters ask).</summary>
        private static Component PauseMenu(GameObject root)
        {
            GameObject menu = Obj("OptionsPauseMenu", root.transform, true);
            Component handler = Add(menu, "Drasario.GCU3.UI.OptionsPauseMenu");
            Button settings = Button(menu, "SettingsButton", "SETTINGS", handler, "OnSettingsButtonPressed");
            Button retry = Button(menu, "RetryButton", "RETRY", handler, "OnRetryButtonPressed");
            Button giveUp = Button(menu, "GiveUpButton", "GIVE UP", handler, "OnGiveUpButtonPressed");
            Button title = Button(menu, "ReturnToTitleScreenButton", "TITLE SCREEN", handler, "OnReturnToTitleScreenButtonPressed");
            Button shop = Button(menu, "ReturnToPerformanceShopButton", "PERFORMANCE SHOP", handler, "OnReturnToPerformanceShopButtonPressed");
            Column(settings, retry, giveUp, title, shop);
            return TitleScreen.HiddenMenu(menu, "Drasario.GCU3.UI.OptionsPauseMenu", ("_defaultSelectable", settings), ("_retryButton", retry.gameObject),
                ("_giveUpButton", giveUp.gameObject), ("_returnToTitleScreenButton", title.gameObject), ("_returnToPerformanceShopButton", shop.gameObject));
        }

        /// <summary>The options menu's tabs, in their order, each with its panel: the audio tab first (the menu opens on it).</summary>
        private static readonly (string name, string label, Func<GameObject, Selectable[]> build)[] Tabs =
        {
            ("Audio", "AUDIO", AudioPanel), ("Game", "GAME", OptionPanels.Game), ("Video", "VIDEO", OptionPanels.Video),
            ("Accessibility", "ACCESSIBILITY", OptionPanels.Accessibility), ("Gamepad", "GAMEPAD", OptionPanels.Gamepad),
            ("Wheel", "WHEEL", OptionPanels.Wheel), ("Keyboard", "KEYBOARD", OptionPanels.Keyboard),
        };

        private static Component OptionsMenu(GameObject root)
        {
            GameObject menu = Obj("OptionsMenu", root.transform, true);
            GameObject tabs = Obj("Tabs", menu.transform, true);
            GameObject panels = Obj("Panels", menu.transform, true);
            var tabList = new Component[Tabs.Length];
            var menuPanels = new Component[Tabs.Length];
            Selectable first = null;
            for (int i = 0; i < Tabs.Length; i++)
            {
                GameObject panel = Obj(Tabs[i].name + "Panel", panels.transform, true);
                Selectable[] column = Tabs[i].build(panel);
                if (column.Length > 0) Column(column);
                first = first != null ? first : column[0];
                // Each panel selects its first control when its tab shows it.
                menuPanels[i] = Add(panel, "Drasario.Core.UI.MenuPanel", ("_defaultSelectable", column.Length > 0 ? column[0] : null));
                tabList[i] = Add(Obj(Tabs[i].name + "Tab", tabs.transform, true), "Drasario.CoreUI.Tab", ("_toggableObject", panel));
                Text(tabList[i].gameObject, "Label", Tabs[i].label);
                if (i > 0) panel.SetActive(false);
            }
            Component tabGroup = Add(tabs, "Drasario.CoreUI.TabGroup", ("_staticTabList", tabList), ("_isCyclic", true));
            // The tab actions (e and q, the shoulders) select the next and previous tab while the menu shows.
            Add(Obj("TabNext", tabs.transform, true), "Drasario.Core.Inputs.InputActionHandler", ("_actionReference", Inputs.Action("UI/TabNext")), ("_onPerformed", Click(tabGroup, "SelectNext")));
            Add(Obj("TabPrevious", tabs.transform, true), "Drasario.Core.Inputs.InputActionHandler", ("_actionReference", Inputs.Action("UI/TabPrevious")), ("_onPerformed", Click(tabGroup, "SelectPrevious")));

            return TitleScreen.HiddenMenu(menu, "Drasario.GCU3.UI.OptionsMenu", ("_tabGroup", tabGroup), ("_defaultSelectable", first),
                ("_selectableHandler", Add(menu, "Drasario.Core.UI.MenuPanelsHandler", ("_menuPanelArray", menuPanels))));
        }

        /// <summary>The audio panel (OptionPanelAudio): the six volumes.</summary>
        private static Selectable[] AudioPanel(GameObject panel)
        {
            Slider[] sliders = new Slider[6];
            Component[] values = new Component[6];
            string[] rows = { "SoundVolume3D", "SoundVolumeUI", "MusicVolume", "RaceSoundVolume3D", "RaceSoundVolumeUI", "RaceMusicVolume" };
            string[] labels = { "SOUND EFFECTS", "INTERFACE SOUNDS", "MUSIC", "RACE SOUND EFFECTS", "RACE INTERFACE SOUNDS", "RACE MUSIC" };
            for (int i = 0; i < rows.Length; i++) values[i] = Volume(panel, rows[i], labels[i], out sliders[i]);
            AddWired(panel, "Drasario.GCU3.UI.OptionPanelAudio", 3,
                ("_soundVolume3DSliderValue", values[0]), ("_soundVolumeUISliderValue", values[1]), ("_musicVolumeSliderValue", values[2]),
                ("_raceSoundVolume3DSliderValue", values[3]), ("_raceSoundVolumeUISliderValue", values[4]), ("_raceMusicVolumeSliderValue", values[5]));
            return sliders;
        }

        /// <summary>A volume row: its label, its slider (0 to 10) and the text of its value (0 to 100 %).</summary>
        private static Component Volume(GameObject panel, string name, string label, out Slider slider)
        {
            GameObject row = Obj(name, panel.transform, true);
            Text(row, "Label", label);
            slider = (Slider)Add(Obj("Slider", row.transform, true), "UnityEngine.UI.Slider", ("m_MinValue", 0f), ("m_MaxValue", 10f), ("m_WholeNumbers", true));
            return Add(row, "Drasario.GCU3.UI.GCU3SliderValue", ("_slider", slider), ("_text", Text(row, "Value", "")),
                ("_minValue", 0f), ("_coefficient", 10f), ("_maxValue", 100f), ("_suffix", " %"), ("_digitsAfterZero", 0));
        }
    }
}
