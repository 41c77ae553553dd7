// The options menus container prefab (OptionsMenusContainer), built in code as the prefab file would hold
// it: the options menu with its tab group and the audio tab's panel (OptionPanelAudio: the six volumes, each
// a slider with its value text, from 0 to 100 % by steps of 10), the panel's scroll view; the pause and HDR
// calibration menus stay blank shells (the title screen opens the options menu first). Art is blank.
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
                ("_optionsPauseMenu", TitleScreen.HiddenMenu(Obj("OptionsPauseMenu", root.transform, true), "Drasario.GCU3.UI.OptionsPauseMenu")),
                ("_optionsHDRCalibrationMenu", TitleScreen.HiddenMenu(Obj("OptionsHDRCalibrationMenu", root.transform, true), "Drasario.GCU3.UI.OptionsHDRCalibrationMenu")));
        }

        private static Component OptionsMenu(GameObject root)
        {
            GameObject menu = Obj("OptionsMenu", root.transform, true);
            GameObject tabs = Obj("Tabs", menu.transform, true);
            GameObject panel = Obj("AudioPanel", menu.transform, true);
            Component audioTab = Add(Obj("AudioTab", tabs.transform, true), "Drasario.CoreUI.Tab", ("_toggableObject", panel));
            Text(audioTab.gameObject, "Label", "AUDIO");
            Component tabGroup = Add(tabs, "Drasario.CoreUI.TabGroup", ("_staticTabList", new[] { audioTab }));

            Slider[] sliders = new Slider[6];
            Component[] values = new Component[6];
            string[] rows = { "SoundVolume3D", "SoundVolumeUI", "MusicVolume", "RaceSoundVolume3D", "RaceSoundVolumeUI", "RaceMusicVolume" };
            string[] labels = { "SOUND EFFECTS", "INTERFACE SOUNDS", "MUSIC", "RACE SOUND EFFECTS", "RACE INTERFACE SOUNDS", "RACE MUSIC" };
            for (int i = 0; i < rows.Length; i++) values[i] = Volume(panel, rows[i], labels[i], out sliders[i]);
            Column(sliders);
            AddWired(panel, "Drasario.GCU3.UI.OptionPanelAudio", 3,
                ("_soundVolume3DSliderValue", values[0]), ("_soundVolumeUISliderValue", values[1]), ("_musicVolumeSliderValue", values[2]),
                ("_raceSoundVolume3DSliderValue", values[3]), ("_raceSoundVolumeUISliderValue", values[4]), ("_raceMusicVolumeSliderValue", values[5]));

            return TitleScreen.HiddenMenu(menu, "Drasario.GCU3.UI.OptionsMenu", ("_tabGroup", tabGroup), ("_defaultSelectable", sliders[0]));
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
