// The onboarding's menus and prefabs, built in code as their files would hold them, art blank: the common menus that its
// sequences show (the full-screen dialogue with its scene and sentence displayers and the instructions, each selectable
// itself, so that submit reaches it; the driving assistance
// wizard with its settings: three presets, each an item of its list, and the names of the assistance steps), the dialogue's
// stage (a blank prefab) and the cinematics menu that the cinematic sequence loads (its director plays a three-second timeline).
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Menus
{
    public static class OnBoarding
    {
        public const string StagePath = "Assets/GCU3/Prefabs/UI/Dialogues/Stage_Briefing.prefab";
        public const string CinematicsMenuPath = "Assets/GCU3/Prefabs/UI/Menus/CinematicsMenu_Briefing.prefab";

        public static void Register()
        {
            Prefab(StagePath, root => { }, true);
            Prefab(CinematicsMenuPath, root =>
            {
                Add(root, "UnityEngine.Canvas");
                var director = (UnityEngine.Playables.PlayableDirector)Add(root, "UnityEngine.Playables.PlayableDirector");
                director.playableAsset = RaceMenus.Timeline("Briefing", 3.0);
                TitleScreen.HiddenMenu(root, "Drasario.GCU3.UI.CinematicsMenu", ("_playableDirector", director));
            }, true);
        }

        /// <summary>Builds the common menu's prefab if it is one of the onboarding's.</summary>
        public static bool Build(GameObject root, string menu)
        {
            switch (menu)
            {
                case "Drasario.GCU3.UI.FullscreenDialogueMenu":
                    RaceSelection.Menu(root, menu, root, ("_defaultSelectable", Add(root, "UnityEngine.UI.Selectable")));
                    // The sentence's speaker colour images: none.
                    Set(root.GetComponentInChildren(Find("Drasario.GCU3.UI.FullscreenDialogue.ScriptSentenceDisplayer"), true), ("_speakerColorImages", new object[0]));
                    return true;
                case "Drasario.GCU3.UI.InstructionsMenu":
                    RaceSelection.Menu(root, menu, root, ("_defaultSelectable", Add(root, "UnityEngine.UI.Selectable")));
                    return true;
                case "Drasario.GCU3.UI.AssistanceWizardMenu":
                    RaceSelection.Menu(root, menu, root, ("_assistanceWizardSettings", Asset("Drasario.GCU3.UI.AssistanceWizardSettings", ("_settings", new object[]
                        { Preset("Cruise", "Hight"), Preset("Dynamic", "Med"), Preset("Sport", "Off") }))),
                        ("_stepLocalizedStringsList", new object[] { Key("ASSISTANCE_STEP_OFF"), Key("ASSISTANCE_STEP_LOW"), Key("ASSISTANCE_STEP_MED"), Key("ASSISTANCE_STEP_HIGH") }));
                    return true;
            }
            return false;
        }

        private static Fields Preset(string type, string step) => F(("_usedAssistanceType", type), ("_nameLocalizedString", Key("ASSISTANCE_WIZARD_" + type.ToUpperInvariant())),
            ("_toolTipLocalizedString", Key("ASSISTANCE_WIZARD_" + type.ToUpperInvariant() + "_TOOLTIP")), ("_steering", step), ("_braking", step), ("_drift", step));

        private static Fields Key(string key) => F(("_identifier", key));
    }
}
