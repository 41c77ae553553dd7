/*
 * Holds the account-service URL pieces as compile-time constants. The private constructor keeps
 * the class from being instantiated, so it is used only through its constants.
 */
namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Path fragments for the account API, meant to be joined onto DORVOLIA_BASE_PATH. Each
    /// fragment starts with '/', so plain concatenation builds a valid path.
    /// </summary>
    public sealed class UrlPaths
    {
        #region Variables
        public const string DORVOLIA_DOMAIN_NAME = "https://account-service.example";
        public const string DORVOLIA_API_VERSION = "/v2";
        /// <summary>
        /// Joined at compile time: the domain followed by the /v2 version segment.
        /// </summary>
        public const string DORVOLIA_BASE_PATH = DORVOLIA_DOMAIN_NAME + DORVOLIA_API_VERSION;

        public const string USER = "/user";

        public const string AUTHENTICATE = "/authenticate";
        public const string SEND_CONFIRMATION_MAIL = "/sendConfirmMail";

        public const string RESET_PASSWORD = "/requestPasswordReset";

        public const string AVAILABLE_EMAIL = "/isEmailAvailable";
        public const string AVAILABLE_USERNAME = "/isUsernameAvailable";

        /// <summary>
        /// Example of joining: DORVOLIA_BASE_PATH + USER + VALIDATE_EMAIL_FORMAT gives the base
        /// path followed by /user/validate/email.
        /// </summary>
        public const string VALIDATE_EMAIL_FORMAT = "/validate/email";
        public const string VALIDATE_PASSWORD_REQUIREMENT = "/validate/password";
        public const string VALIDATE_DATE_OF_BIRTH = "/validate/minimalAge";

        public const string ACCOUNT_CONFIRMATION_VERIFICATION = "/isAccountConfirmed";

        public const string IN_GAME = "/ingame";
        public const string LOGIN = "/login";
        public const string ASSOCIATE = "/associate";
        public const string AUTH = "/auth";

        public const string VALIDATE_TOKEN = "/validateToken";

        public const string ANALYTICS = "/analytics";
        #endregion

        #region Constructor
        private UrlPaths()
        {
        }
        #endregion
    }
}
