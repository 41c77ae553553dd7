// The account (MyDorvolia) menus' prefab, built in code as the prefab file would hold it: the menus container
// holding each menu of the account flow on a child object of its own, each menu with its parts (input fields,
// buttons, texts) wired blank, and the e-mail menu's address check in its plainest working form.
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Menus
{
    public static class Account
    {
        /// <summary>The menus of the account flow, each found by its type by the flow's states.</summary>
        private static readonly string[] MenuTypes =
        {
            "MyDorvoliaEmailMenu", "MyDorvoliaExistingAccountMenu", "MyDorvoliaLinkAccountMenu", "MyDorvoliaLoggedInMenu",
            "MyDorvoliaNewAccountDateOfBirthMenu", "MyDorvoliaNewAccountPasswordMenu", "MyDorvoliaNewAccountUsernameMenu",
            "MyDorvoliaPasswordRecoveryMenu", "MyDorvoliaPasswordRecoveryConfirmationMenu", "MyDorvoliaTermsAndConditionMenu",
            "MyDorvoliaVerifyEmailMenu",
        };

        /// <summary>An address: something, an at sign, a domain with a dot.</summary>
        public const string EmailRegex = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

        public static void Build(GameObject root)
        {
            Add(root, "UnityEngine.Canvas");
            var menus = new Component[MenuTypes.Length];
            for (int i = 0; i < MenuTypes.Length; i++)
            {
                string type = "Drasario.GCU3.MyDorvolia." + MenuTypes[i];
                GameObject menu = Obj(MenuTypes[i], root.transform, true);
                // The continue button carries its look's handler, which the menu disables until the form is valid.
                GameObject continueButton = Obj("ContinueButton", menu.transform, true);
                Component button = Add(continueButton, "UnityEngine.UI.Button");
                Component buttonHandler = Add(continueButton, "Drasario.GCU3.UI.ButtonUIHandler");
                menus[i] = TitleScreen.HiddenMenu(menu, type, MenuTypes[i] == "MyDorvoliaEmailMenu"
                    ? new (string, object)[] { ("_continueButton", button), ("_continueButtonUIHandler", buttonHandler), ("_emailRegex", EmailRegex) }
                    : new (string, object)[] { ("_continueButton", button), ("_continueButtonUIHandler", buttonHandler) });
            }
            Add(root, "Drasario.GCU3.MyDorvolia.MyDorvoliaMenusContainer", ("_myDorvoliaMenus", menus));

            // The e-mail menu's form, top to bottom: the field (selected first), continue, skip.
            Component email = menus[0];
            var field = (Component)Get(email, "_emailInputField");
            Set(email, ("_defaultSelectable", field));
            Place(field, 100f);
            Place((Component)Get(email, "_continueButton"), 0f);
            Place((Component)Get(email, "_skipButton"), -100f);
        }

        private static void Place(Component part, float y)
        {
            var rect = (RectTransform)part.transform;
            rect.sizeDelta = new Vector2(400f, 80f);
            rect.anchoredPosition = new Vector2(0f, y);
        }
    }
}
