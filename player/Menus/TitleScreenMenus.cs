// The title screen's menus in their container's prefab (TitleScreenMenusContainer), built in code as the
// prefab file would hold them: the press-start menu with its start button, the title menu with its entries
// (career, free play, settings, credits, quit), each a button whose click calls the menu's handler as the
// inspector binds it, the PlayGo prohibiters of the career and free play entries, the MyDorvolia reminders.
// Art is blank.
using UnityEngine;
using UnityEngine.UI;
using static Drasario.Player.SceneFile;
using static Drasario.Player.Menus.MenuParts;

namespace Drasario.Player.Menus
{
    public static class TitleScreenMenus
    {
        public static Component PressStartMenu(GameObject root)
        {
            GameObject menu = Obj("PressStartMenu", root.transform, true);
            Component handler = Add(menu, "Drasario.GCU3.UI.PressStartMenu");
            Button start = Button(menu, "StartButton", "PRESS START", handler, "OnButtonStartPressed");
            return Menu(menu, "Drasario.GCU3.UI.PressStartMenu", ("_defaultSelectable", start));
        }

        public static Component TitleScreenMenu(GameObject root)
        {
            GameObject menu = Obj("TitleScreenMenu", root.transform, true);
            Component handler = Add(menu, "Drasario.GCU3.UI.TitleScreenMenu");
            Button career = Button(menu, "CareerButton", "CAREER", handler, "OnButtonCareerPressed");
            Button freePlay = Button(menu, "FreePlayButton", "FREE PLAY", handler, "OnButtonFreePlayPressed");
            Button settings = Button(menu, "SettingsButton", "SETTINGS", handler, "OnButtonSettingsPressed");
            Button credits = Button(menu, "CreditsButton", "CREDITS", handler, "OnButtonCreditsPressed");
            Button quit = Button(menu, "QuitGameButton", "QUIT GAME", handler, "OnButtonQuitGamePressed");
            Column(career, freePlay, settings, credits, quit);
            return Menu(menu, "Drasario.GCU3.UI.TitleScreenMenu", ("_defaultSelectable", career),
                ("_careerProhibiter", Add(career.gameObject, "Drasario.GCU3.PlayGo.PlayGoButtonProhibiter")),
                ("_freePlayProhibiter", Add(freePlay.gameObject, "Drasario.GCU3.PlayGo.PlayGoButtonProhibiter")));
        }

        /// <summary>The menu (its handler already on the object, the target of its buttons' calls), hidden until the
        /// game shows it, with its parts and the MyDorvolia reminder with its username text.</summary>
        private static Component Menu(GameObject menu, string typeName, params (string, object)[] parts)
        {
            GameObject reminder = Obj("MyDorvoliaReminder", menu.transform, true);
            var fields = new System.Collections.Generic.List<(string, object)>(parts)
            {
                ("_myDorvoliaReminder", reminder),
                ("_myDorvoliaReminderUsernameText", Add(Obj("Username", reminder.transform, true), "TMPro.TextMeshProUGUI")),
            };
            return TitleScreen.HiddenMenu(menu, typeName, fields.ToArray());
        }
    }
}
