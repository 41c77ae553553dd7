// The account (MyDorvolia) menus' prefab, built in code as the prefab file would hold it: the menus container
// holding each menu of the account flow on a child object of its own, each menu with its parts (input fields, each
// with its text and localized placeholder, toggles, buttons with localized labels, the error text) wired blank, its
// title and its errors' texts localized (Strings.cs), its first part selected; the e-mail menu's address check and the
// password's rule in their plainest working form. The parts are placed (art blank) so that the arrow keys go between
// them: a form's parts top to bottom, the date of birth's day, month and year side by side.
using UnityEngine;
using UnityEngine.UI;
using static Drasario.Player.SceneFile;
using static Drasario.Player.Menus.OptionPanels;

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

        /// <summary>The title of each menu (a localized text).</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Titles = new System.Collections.Generic.Dictionary<string, string>
        {
            { "MyDorvoliaEmailMenu", "MYDORVOLIA_EMAIL_TITLE" }, { "MyDorvoliaNewAccountDateOfBirthMenu", "MYDORVOLIA_DATE_OF_BIRTH_TITLE" },
            { "MyDorvoliaNewAccountUsernameMenu", "MYDORVOLIA_USERNAME_TITLE" }, { "MyDorvoliaNewAccountPasswordMenu", "MYDORVOLIA_PASSWORD_TITLE" },
            { "MyDorvoliaTermsAndConditionMenu", "MYDORVOLIA_TERMS_TITLE" }, { "MyDorvoliaVerifyEmailMenu", "MYDORVOLIA_VERIFY_EMAIL_TITLE" },
            { "MyDorvoliaExistingAccountMenu", "MYDORVOLIA_EXISTING_ACCOUNT_TITLE" }, { "MyDorvoliaPasswordRecoveryMenu", "MYDORVOLIA_PASSWORD_RECOVERY_TITLE" },
            { "MyDorvoliaLoggedInMenu", "MYDORVOLIA_LOGGED_IN_TITLE" },
        };

        /// <summary>An address: something, an at sign, a domain with a dot.</summary>
        public const string EmailRegex = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

        /// <summary>A password: eight characters or more.</summary>
        public const string PasswordRegex = @"^.{8,}$";

        public static void Build(GameObject root)
        {
            Add(root, "UnityEngine.Canvas");
            var menus = new Component[MenuTypes.Length];
            for (int i = 0; i < MenuTypes.Length; i++)
            {
                GameObject menu = Obj(MenuTypes[i], root.transform, true);
                if (Titles.TryGetValue(MenuTypes[i], out string title)) Localized(menu, "Title", title);
                // The continue button carries its look's handler, which the menu disables until the form is valid.
                Button continueButton = Button(menu, "ContinueButton", "MYDORVOLIA_CONTINUE");
                var fields = new System.Collections.Generic.List<(string, object)>
                {
                    ("_continueButton", continueButton), ("_continueButtonUIHandler", Add(continueButton.gameObject, "Drasario.GCU3.UI.ButtonUIHandler")),
                };
                fields.AddRange(Parts(MenuTypes[i], menu, continueButton));
                menus[i] = TitleScreen.HiddenMenu(menu, "Drasario.GCU3.MyDorvolia." + MenuTypes[i], fields.ToArray());
            }
            Add(root, "Drasario.GCU3.MyDorvolia.MyDorvoliaMenusContainer", ("_myDorvoliaMenus", menus));
        }

        /// <summary>The menu's parts past its continue button (placed at the height its form gives it), by its type.</summary>
        private static (string, object)[] Parts(string type, GameObject menu, Button continueButton)
        {
            const string Network = "MYDORVOLIA_NETWORK_ERROR";
            switch (type)
            {
                case "MyDorvoliaEmailMenu":
                {
                    // Top to bottom: the field (selected first), continue, skip.
                    Component field = Field(menu, "emailInputField", "MYDORVOLIA_EMAIL", "EmailAddress", 0f, 100f);
                    Place(continueButton, 0f, 0f);
                    return new (string, object)[]
                    {
                        ("_emailInputField", field), ("_defaultSelectable", field),
                        ("_skipButton", Place(Button(menu, "skipButton", "MYDORVOLIA_SKIP"), 0f, -100f)), ("_emailRegex", EmailRegex),
                        ("_invalidEmailFormatError", Key("MYDORVOLIA_EMAIL_FORMAT_ERROR")), ("_networkErrorText", Key(Network)),
                    };
                }
                case "MyDorvoliaNewAccountDateOfBirthMenu":
                {
                    // The day, month and year side by side (the day selected first), continue below.
                    Component day = Field(menu, "dayInputField", "MYDORVOLIA_DAY", "IntegerNumber", -150f, 100f, 140f);
                    Place(continueButton, 0f, 0f);
                    return new (string, object)[]
                    {
                        ("_dayInputField", day), ("_defaultSelectable", day),
                        ("_monthInputField", Field(menu, "monthInputField", "MYDORVOLIA_MONTH", "IntegerNumber", 0f, 100f, 140f)),
                        ("_yearInputField", Field(menu, "yearInputField", "MYDORVOLIA_YEAR", "IntegerNumber", 150f, 100f, 140f)),
                        ("_invalidDateFormatString", Key("MYDORVOLIA_DATE_FORMAT_ERROR")), ("_notEligibleString", Key("MYDORVOLIA_NOT_ELIGIBLE")),
                        ("_networkErrorText", Key(Network)),
                    };
                }
                case "MyDorvoliaNewAccountUsernameMenu":
                {
                    Component field = Field(menu, "usernameInputField", "MYDORVOLIA_USERNAME", "Standard", 0f, 100f);
                    Place(continueButton, 0f, 0f);
                    return new (string, object)[]
                    {
                        ("_usernameInputField", field), ("_defaultSelectable", field),
                        ("_invalidUsernameFormatString", Key("MYDORVOLIA_USERNAME_FORMAT_ERROR")),
                        ("_usernameAlreadyExistsString", Key("MYDORVOLIA_USERNAME_TAKEN")),
                        ("_toManyCharacterError", Key("MYDORVOLIA_USERNAME_LENGTH_ERROR")), ("_networkErrorText", Key(Network)),
                    };
                }
                case "MyDorvoliaNewAccountPasswordMenu":
                {
                    Component field = Field(menu, "passwordInputField", "MYDORVOLIA_PASSWORD", "Password", 0f, 100f);
                    Place(continueButton, 0f, -100f);
                    return new (string, object)[]
                    {
                        ("_passwordInputField", field), ("_defaultSelectable", field),
                        ("_repeatPasswordInputField", Field(menu, "repeatPasswordInputField", "MYDORVOLIA_REPEAT_PASSWORD", "Password", 0f, 0f)),
                        ("_passwordRegex", PasswordRegex), ("_networkErrorText", Key(Network)),
                    };
                }
                case "MyDorvoliaTermsAndConditionMenu":
                {
                    // The documents' buttons side by side, then the terms' toggle (selected first), the newsletter's, continue.
                    Component terms = Toggle(menu, "termsReadToggle", "MYDORVOLIA_TERMS_READ", 100f);
                    Place(continueButton, 0f, -100f);
                    return new (string, object)[]
                    {
                        ("_termsReadToggle", terms), ("_defaultSelectable", terms),
                        ("_openTermsOfUse", Place(Button(menu, "openTermsOfUse", "MYDORVOLIA_TERMS_OF_USE"), -150f, 200f, 140f)),
                        ("_openPrivacyPolicy", Place(Button(menu, "openPrivacyPolicy", "MYDORVOLIA_PRIVACY_POLICY"), 150f, 200f, 140f)),
                        ("_receiveNewsletterToggle", Toggle(menu, "receiveNewsletterToggle", "MYDORVOLIA_NEWSLETTER", 0f)),
                        ("_localizationToIso639_1LanguageCodes", new object[] { F(("_localizationId", LocalizationData.English), ("_iso639_1Code", "en")) }),
                    };
                }
                case "MyDorvoliaVerifyEmailMenu":
                {
                    // The text naming the address, then continue (selected first), resend, skip; the mark of a confirmed
                    // address hidden.
                    Button resend = Place(Button(menu, "resendValidationEmailButton", "MYDORVOLIA_RESEND_EMAIL"), 0f, 0f);
                    Button skip = Place(Button(menu, "skipMyDorvoliaButton", "MYDORVOLIA_SKIP"), 0f, -100f);
                    GameObject validated = Obj("objectToEnableWhenEmailValided", menu.transform, true);
                    validated.SetActive(false);
                    Place(continueButton, 0f, 100f);
                    return new (string, object)[]
                    {
                        ("_defaultSelectable", continueButton),
                        ("_readEmailText", Add(Localized(menu, "readEmailText", "MYDORVOLIA_VERIFY_EMAIL_SENT").gameObject, "Drasario.Core.UI.LocalizedTextMeshPro")),
                        ("_readEmailTextReplacementKey", "%%email%%"),
                        ("_resendValidationEmailButton", resend), ("_resendValidationEmailButtonUIHandler", Add(resend.gameObject, "Drasario.GCU3.UI.ButtonUIHandler")),
                        ("_skipMyDorvoliaButton", skip), ("_skipMyDorvoliaButtonUIHandler", Add(skip.gameObject, "Drasario.GCU3.UI.ButtonUIHandler")),
                        ("_objectToEnableWhenEmailValided", validated),
                        ("_emailNotVerifiedString", Key("MYDORVOLIA_EMAIL_NOT_VERIFIED")), ("_networkErrorText", Key(Network)),
                    };
                }
                // The menus that need an existing or confirmed account, which the account server's stand-in never holds.
                case "MyDorvoliaExistingAccountMenu":
                {
                    // Top to bottom: the password (selected first), continue, the forgotten password's button.
                    Component field = Field(menu, "passwordInputField", "MYDORVOLIA_PASSWORD", "Password", 0f, 100f);
                    Button forgotten = Place(Button(menu, "forgottenPasswordButton", "MYDORVOLIA_FORGOTTEN_PASSWORD"), 0f, -100f);
                    Place(continueButton, 0f, 0f);
                    return new (string, object)[]
                    {
                        ("_passwordInputField", field), ("_defaultSelectable", field),
                        ("_forgottenPasswordButton", forgotten), ("_forgottenPasswordButtonUIHandler", Add(forgotten.gameObject, "Drasario.GCU3.UI.ButtonUIHandler")),
                        ("_incorrectPasswordString", Key("MYDORVOLIA_INCORRECT_PASSWORD")), ("_networkErrorText", Key(Network)),
                    };
                }
                case "MyDorvoliaPasswordRecoveryMenu":
                {
                    Component field = Field(menu, "emailInputField", "MYDORVOLIA_EMAIL", "EmailAddress", 0f, 100f);
                    Place(continueButton, 0f, 0f);
                    return new (string, object)[]
                    {
                        ("_emailInputField", field), ("_defaultSelectable", field), ("_emailRegex", EmailRegex),
                        ("_invalidEmailFormatError", Key("MYDORVOLIA_EMAIL_FORMAT_ERROR")), ("_networkErrorText", Key(Network)),
                    };
                }
                case "MyDorvoliaPasswordRecoveryConfirmationMenu":
                    return new (string, object)[]
                    {
                        ("_defaultSelectable", continueButton), ("_emailReplacementString", "%%email%%"),
                        ("_confirmationText", Add(Localized(menu, "confirmationText", "MYDORVOLIA_PASSWORD_RECOVERY_SENT").gameObject, "Drasario.Core.UI.LocalizedTextMeshPro")),
                    };
                case "MyDorvoliaLinkAccountMenu":
                    // The message names the platform (its pattern replaced as the menu shows).
                    return new (string, object)[]
                    {
                        ("_defaultSelectable", continueButton), ("_errorMessage", Localized(menu, "errorMessage", "MYDORVOLIA_LINK_ACCOUNT")),
                        ("_plateformNameReplacedString", "%%platform%%"), ("_plateformSteam", Key("MYDORVOLIA_PLATFORM_STEAM")),
                    };
                default:
                    return new (string, object)[] { ("_defaultSelectable", continueButton) };
            }
        }

        /// <summary>A text whose key's English text shows (LocalizedTextMeshPro).</summary>
        private static Component Localized(GameObject parent, string name, string key)
        {
            Component text = MenuParts.Text(parent, name, "");
            Add(text.gameObject, "Drasario.Core.UI.LocalizedTextMeshPro", ("_string", Key(key)));
            return text;
        }

        /// <summary>A button with its localized label; the menu listens to its click.</summary>
        private static Button Button(GameObject menu, string name, string key)
        {
            GameObject button = Obj(name, menu.transform, true);
            Localized(button, "Label", key);
            return (Button)Add(button, "UnityEngine.UI.Button");
        }

        /// <summary>A toggle (off) with its localized label.</summary>
        private static Component Toggle(GameObject menu, string name, string key, float y)
        {
            GameObject toggle = Obj(name, menu.transform, true);
            Localized(toggle, "Label", key);
            return Place(Add(toggle, "UnityEngine.UI.Toggle"), 0f, y);
        }

        /// <summary>An input field of the content type, with its text and its localized placeholder (shown while it is empty).</summary>
        private static Component Field(GameObject menu, string name, string placeholderKey, string contentType, float x, float y, float width = 400f)
        {
            GameObject field = Obj(name, menu.transform, true);
            Component placeholder = Localized(field, "Placeholder", placeholderKey);
            Component text = MenuParts.Text(field, "Text", "");
            return Place(Add(field, "TMPro.TMP_InputField", ("m_TextComponent", text), ("m_Placeholder", placeholder), ("m_ContentType", contentType)), x, y, width);
        }

        private static T Place<T>(T part, float x, float y, float width = 400f) where T : Component
        {
            var rect = (RectTransform)part.transform;
            rect.sizeDelta = new Vector2(width, 80f);
            rect.anchoredPosition = new Vector2(x, y);
            return part;
        }
    }
}
