/*
 * Supplies the text and formatting helpers used to show localized content. LocalizationTools
 * formats ordinals, units, durations and months from tables on LanguageManager.Instance, falling
 * back to built-in defaults when no manager exists. It also serves a fixed seven-language message
 * table whose language is chosen once, from a forced language code or the current culture.
 * LocalizedGameObjectSelector activates the child objects whose language code matches the selected
 * language and follows LanguageManager's change event while enabled. LocalizedString looks up an
 * identifier in the database's LocalizationCatalog, then in
 * PlaceholderLocalizationStringsDatabase, then in the static table, caching the text and raising
 * TextLoadedEvent when text arrives.
 */
namespace Drasario.Core.Localization
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using ArabicSupport;
    using Drasario.Common;
    using Drasario.Core.FileSystem;
    using UnityEngine;
    using Time = UnityEngine.Time;
    /// <summary>
    /// Static helpers share one StringBuilder and the cached _currentLanguage/_languageRetrieved
    /// pair, so the static table's language is fixed by the first call that resolves it.
    /// </summary>
    public static class LocalizationTools
    {
        // ------- CONST
        private static readonly Dictionary<string, List<string>> STATIC_LOCALIZED_STRINGS = new Dictionary<string, List<string>>
        {
            {
                "USERMESSAGE_LOCALFILESUPDATE",
                new List<string> { "Mise à jour des fichiers locaux\u00A0: %%itemAmount%%/%%count%%", "Updating local data\u00A0: %%itemAmount%%/%%count%%", "Aktualisieren von lokalen Daten: %%itemAmount%%/%%count%%", "Actualizando datos locales\u00A0: %%itemAmount%%/%%count%%", "Caricamento dati locali: %%itemAmount%%/%%count%%", "Обновляем локальные данные: %%itemAmount%%/%%count%%", "更新本地数据 : %%itemAmount%%/%%count%%" }
            },
            {
                "COMMON_CONFIRM",
                new List<string> { "D'accord", "Okay", "Okay", "OK", "OK", "Ясно", "好的" }
            },
            {
                "COMMON_CONTACT",
                new List<string> { "Contacter le support", "Contact Support", "Support kontaktieren", "Contactar soporte", "Contatta il supporto", "Служба поддержки", "联系客服" }
            },
            {
                "COMMON_INFORMATIONS",
                new List<string> { "Informations", "Info", "Infos", "Información", "Info", "Инфо", "信息" }
            },
            {
                "COMMON_QUIT",
                new List<string> { "Quitter", "Quit", "Verlassen", "Salir", "Esci", "Выйти", "Quit" }
            },
            {
                "COMMON_RECONNECT",
                new List<string> { "Reconnexion", "Reconnect", "Neu verbinden", "Reconectar", "Riconnetti", "Переподключить", "Reconnect" }
            },
            {
                "ERROR_TITLE",
                new List<string> { "Erreur", "Error", "Fehler", "Error", "Errore", "Ошибка", "Error" }
            },
            {
                "MENUERROR_WAITINGMESSAGE",
                new List<string> { "Connexion au serveur…",
                                   "Connecting to server…",
                                   "Verbindung zum Server ...",
                                   "Conectando con el servidor…",
                                   "Connessione al server in corso...",
                                   "Подключение к серверу...",
                                   "连接到服务器…"
                                 }
            },
            {"ERRORS_CONNECTION_NETWORK_ERROR",
                new List<string>()
                {
                    "Impossible d'établir la connexion avec le serveur. Veuillez activer le Wifi ou désactiver le mode avion de votre appareil.",
                    "A connection with the servers cannot be established. Please disable airplane mode or enable Wifi.",
                    "Es konnte keine Verbindung mit den Servern hergestellt werden. Bitte schalte den Flugzeugmodus aus oder aktiviere WLAN.",
                    "No puede establecerse una conexión con los servidores. Por favor, desactive el modo avión o conéctese a una red Wifi.",
                    "Impossibile stabilire una connessione con i server. Per favore disabilita la modalità aereo o attiva il Wi-Fi.",
                    "Не удается установить соединение с серверами. Отключите авиарежим или включите Wi-Fi.",
                    "无法连接服务器。请关闭飞行模式或打开Wifi。"
                }
            },
            {"ERRORS_NEWVERSION_NETWORK_ERROR",
                new List<string>()
                {
                    "Une mise à jour de F1® Mobile Racing est disponible\u00A0!\n\nMerci de la télécharger pour continuer à jouer\u00A0!",
                    "An update is available for F1® Mobile Racing!\n\nPlease download it to continue playing!",
                    "Es ist ein Update für F1® Mobile Racing verfügbar!\n\nBitte lade es herunter, um das Spiel fortzusetzen!",
                    "Una nueva actualización de F1® Mobile Racing está disponible.\n\n¡Descárgala para seguir jugando!",
                    "È disponibile un aggiornamento per F1® Mobile Racing!\n\nScaricalo per continuare a giocare!",
                    "Вышло обновление для F1® Mobile Racing!\n\nЗагрузите его, чтобы продолжить игру!",
                    "F1® Mobile Racing有新的更新！\n\n请下载更新继续游戏！"
                }
            },
            {"ERRORS_OBSOLETE_HARDWARE",
                new List<string>()
                {
                    "F1® Mobile Racing ne peut pas fonctionner sur %%deviceModel%%. Merci de consulter notre forum afin d'accéder à la liste des appareils compatibles.",
                    "Unfortunately, F1® Mobile Racing can't run properly on %%deviceModel%%. Please see the F1® Mobile Racing forum for the current list of compatible devices.",
                    "Leider läuft F1® Mobile Racing nicht auf deinem %%deviceModel%%. Im Forum von F1® Mobile Racing findest du eine aktuelle Liste der unterstützten Geräte.",
                    "Desgraciadamente, F1® Mobile Racing no puede funcionar adecuadamente en %%deviceModel%%. Por favor, compruebe en el foro de F1® Mobile Racing la lista actualizada de dispositivos compatibles.",
                    "Sfortunatamente F1® Mobile Racing non funziona correttamente su %%deviceModel%%. Consulta l'elenco dei dispositivi compatibili nel forum di F1® Mobile Racing.",
                    "К сожалению, F1® Mobile Racing не работает на %%deviceModel%%. Актуальный список поддерживаемых устройств приведен на форуме F1® Mobile Racing.",
                    "抱歉，F1® Mobile Racing无法在%%deviceModel%%上正常运行。请登录F1® Mobile Racing论坛查看兼容设备。"
                }
            },
            {"ERRORS_MAINTENANCE_NETWORK_ERROR",
                new List<string>()
                {
                    "Les serveurs sont en cours de maintenance.\n\nMerci de réessayer plus tard.",
                    "Our servers are currently undergoing maintenance.\n\nPlease come back later.",
                    "Unsere Server werden momentan gewartet.\n\nBitte versuche es später erneut.",
                    "Nuestros servidores están actualmente en mantenimiento.\n\nPor favor, vuelve más tarde.",
                    "Al momento i nostri server sono in fase di manutenzione.\n\nTorna più tardi.",
                    "Идет обслуживание серверов.\n\nВозвращайтесь попозже.",
                    "服务器正在维护中。\n\n请稍后再来。"
                }
            },
            {"ERRORS_SERVER_DOWN",
                new List<string>()
                {
                    "Les serveurs sont en cours de maintenance. Merci de réessayer plus tard.",
                    "Our servers are currently undergoing maintenance. Please come back later",
                    "Unsere Server werden momentan gewartet. Bitte versuche es später erneut",
                    "Nuestros servidores están actualmente en mantenimiento. Por favor, vuelve más tarde.",
                    "Al momento i nostri server sono in fase di manutenzione. Torna più tardi",
                    "Идет обслуживание серверов. Возвращайтесь попозже",
                    "服务器正在维护中。请稍后再来"
                }
            },
            {"ERRORS_SERVER_UPDATE",
                new List<string>()
                {
                    "Les serveurs sont en train d'être mis à jour. Merci de réessayer plus tard.",
                    "Our servers are currently undergoing maintenance. Please come back later",
                    "Unsere Server werden momentan gewartet. Bitte versuche es später erneut",
                    "Nuestros servidores están actualmente en mantenimiento. Por favor, vuelve más tarde.",
                    "Al momento i nostri server sono in fase di manutenzione. Torna più tardi",
                    "Идет обслуживание серверов. Возвращайтесь попозже",
                    "服务器正在维护中。请稍后再来"
                }
            },
            {"ERRORS_DATABASE_CORRUPTED",
                new List<string>()
                {
                    "La base de données locale est corrompue",
                    "The local database is corrupted",
                    "Die lokale Datenbank ist beschädigt",
                    "La base de datos local está dañada",
                    "Il database locale è danneggiato",
                    "Локальная база данных повреждена",
                    "本地数据库已损坏"
                }
            },
            {"ERRORS_LOGIN_MIGRATION",
                new List<string>()
                {
                    "Impossible de migrer votre profil",
                    "Failed to migrate your player profile",
                    "Failed to migrate your player profile",
                    "Failed to migrate your player profile",
                    "Failed to migrate your player profile",
                    "Failed to migrate your player profile",
                    "Failed to migrate your player profile"
                }
            },
            {"ERRORS_ALREADY_USED_ACCOUNT_ERROR",
                new List<string>()
                {
                    "Votre compte est déjà connecté",
                    "Your account is already logged in",
                    "Dein Konto ist bereits eingeloggt",
                    "Ya has iniciado sesión en tu cuenta",
                    "Hai già effettuato l'accesso con il tuo account",
                    "Учётная запись уже используется",
                    "Your account is already logged in",
                }
            },
            {"ERRORS_DEACTIVATED_ACCOUNT_ERROR",
                new List<string>()
                {
                    "Votre compte a été désactivé",
                    "Your account has been deactivated",
                    "Dein Konto wurde deaktiviert",
                    "Tu cuenta está desactivada",
                    "Il tuo account è stato disattivato",
                    "Учётная запись отключена",
                    "Your account has been deactivated"
                }
            }
        };

        /// <summary>
        /// Holds every TimeSeparator member, so the " " fallback in FormatDDHHMMSS is reached only
        /// for values cast outside the enum.
        /// </summary>
        private static readonly Dictionary<TimeSeparator, string> FORMATTED_SEPARATOR = new Dictionary<TimeSeparator, string>
        {
            { TimeSeparator.None, "" },
            { TimeSeparator.Space, " " },
            { TimeSeparator.NonBreakingSpace, "\u00A0" },
            { TimeSeparator.LineBreak, "\n" }
        };

        // ------- VARIABLE
        private static StringBuilder _formatBuilder = new StringBuilder();

        // ------- METHOD
        public static string FormatOrdinal(int value, OrdinalLocalization overrideOrdinalNumbers = null)
        {
            // The override table wins over the manager's table; with neither, the number is
            // returned with no suffix.
            OrdinalLocalization ordinalNumbers;
            if (overrideOrdinalNumbers != null)
            {
                ordinalNumbers = overrideOrdinalNumbers;
            }
            else if (LanguageManager.Instance != null)
            {
                ordinalNumbers = LanguageManager.Instance.OrdinalNumbers;
            }
            else
            {
                return value.ToString();
            }

            // Numbers holds suffixes for 1..Length in order. Example: with four entries, 3 yields
            // "3" plus Numbers[2].Text, while 0, negatives or 5 take the Generic suffix.
            if (value <= 0 || value > ordinalNumbers.Numbers.Length)
            {
                return value + ordinalNumbers.Generic.Text;
            }

            return value + ordinalNumbers.Numbers[value - 1].Text;
        }

        /// <summary>
        /// Uses the same index rule as FormatOrdinal but returns only the suffix, and an empty
        /// string instead of digits when LanguageManager.Instance is null.
        /// </summary>
        public static string GetOrdinalSuffix(int value)
        {
            if (LanguageManager.Instance != null)
            {
                LanguageManager languageManager = LanguageManager.Instance;
                if (value <= 0 || value > languageManager.OrdinalNumbers.Numbers.Length)
                {
                    return languageManager.OrdinalNumbers.Generic.Text;
                }

                return languageManager.OrdinalNumbers.Numbers[value - 1].Text;
            }

            return "";
        }

        public static string GetSpeedUnit(SpeedUnit unit)
        {
            if (LanguageManager.Instance != null)
            {
                LanguageManager languageManager = LanguageManager.Instance;
                // Localized unit text is used only when Units and the matching entry exist;
                // otherwise, and for any unit other than KMH and MPH, Speed.UnitToString supplies
                // the text.
                if (unit == SpeedUnit.KMH)
                {
                    return languageManager != null && languageManager.Units != null && languageManager.Units.Kph != null ? languageManager.Units.Kph.Text : Speed.UnitToString(unit);
                }
                else if (unit == SpeedUnit.MPH)
                {
                    return languageManager.Units != null && languageManager.Units.Mph != null ? languageManager.Units.Mph.Text : Speed.UnitToString(unit);
                }
                else
                {
                    return Speed.UnitToString(unit);
                }
            }
            else
            {
                // Without a manager every unit, KMH included, takes its name from
                // Speed.UnitToString.
                switch (unit)
                {
                    case SpeedUnit.KMH:
                        return Speed.UnitToString(unit);
                    default:
                        return Speed.UnitToString(unit);
                }
            }
        }

        public static string GetRPMUnit()
        {
            if (LanguageManager.Instance != null)
            {
                LanguageManager languageManager = LanguageManager.Instance;
                // Falls back to the RPM field, the literal "RPM", when Units or its Rpm entry is
                // missing.
                return languageManager != null && languageManager.Units != null && languageManager.Units.Rpm != null ? languageManager.Units.Rpm.Text : RPM;
            }
            else
            {
                return RPM;
            }
        }

        /// <summary>
        /// Format time given the information a chrono need
        /// </summary>
        public static string FormatDDHHMMSS(float durationInSeconds, TimeSeparator separator = TimeSeparator.Space)
        {
            // The float is read as seconds; only whole components are printed later, so fractions
            // of a second never show.
            return FormatDDHHMMSS(TimeSpan.FromSeconds(durationInSeconds), separator);
        }

        /// <summary>
        /// Format time given a timeSpan
        /// </summary>
        public static string FormatDDHHMMSS(TimeSpan span, TimeSeparator separator = TimeSeparator.Space)
        {
            // Clears the builder shared by all calls so that text from the previous call is
            // discarded.
            _formatBuilder.Length = 0;
            // A null table makes FormatTimeUnit fall back to TimeSpanLocalization.DefaultUnits.
            TimeSpanLocalization timeSpanUnits = (LanguageManager.Instance != null) ? LanguageManager.Instance.TimeSpanUnits : null;
            // The first printed component uses "{0}{1}" without padding; each later one switches
            // to the separator plus a two-digit D2 number. Example: 1 day 2 hours gives "1<day>",
            // then the separator and "02<hour>".
            string firstPart = "{0}{1}";
            string separatorString = FORMATTED_SEPARATOR.ContainsKey(separator) ? FORMATTED_SEPARATOR[separator] : " ";

            // Components print largest first, and at most two appear: days with hours, hours with
            // minutes, or minutes with seconds, each skipped when zero. Example: 2 h 5 min 9 s
            // prints "2<hour> 05<minute>" and drops the seconds.
            if (span.Days != 0)
            {
                _formatBuilder.AppendFormat(firstPart,
                    span.Days,
                    FormatTimeUnit(timeSpanUnits, HandledTimeSpanUnits.Days, UnitTextLength.Short));
                firstPart = separatorString + "{0:D2}{1}";
            }

            if (span.Hours != 0)
            {
                _formatBuilder.AppendFormat(firstPart,
                    span.Hours,
                    FormatTimeUnit(timeSpanUnits, HandledTimeSpanUnits.Hours, UnitTextLength.Short));
                firstPart = separatorString + "{0:D2}{1}";
            }

            // Minutes and seconds appear only when the span has no whole days, so 1 day 0 h 30 min
            // prints just the days.
            if (span.Days == 0)
            {
                if (span.Minutes != 0)
                {
                    _formatBuilder.AppendFormat(firstPart,
                        span.Minutes,
                        FormatTimeUnit(timeSpanUnits, HandledTimeSpanUnits.Minutes, UnitTextLength.Short));
                    firstPart = separatorString + "{0:D2}{1}";
                }

                // We show seconds only if we are not hiding hours AND if seconds is not equal to 0
                if (span.Hours == 0 && span.Seconds != 0)
                {
                    _formatBuilder.AppendFormat(firstPart,
                        span.Seconds,
                        FormatTimeUnit(timeSpanUnits, HandledTimeSpanUnits.Seconds, UnitTextLength.Short));
                }
            }

            // A span whose printed components are all zero, such as TimeSpan.Zero or 500 ms,
            // yields "-".
            if (_formatBuilder.Length == 0)
            {
                _formatBuilder.Append("-");
            }

            return _formatBuilder.ToString();
        }

        /// <summary>
        /// Public overload that picks the manager's unit table when one exists; the private
        /// overload does the lookup.
        /// </summary>
        public static string FormatTimeUnit(HandledTimeSpanUnits handledTimeSpanUnits, UnitTextLength unitLength = UnitTextLength.Short)
        {
            return FormatTimeUnit(LanguageManager.Instance != null ? LanguageManager.Instance.TimeSpanUnits : null, handledTimeSpanUnits, unitLength);
        }

        public static string RetrieveStaticLocalizedString(string identifier)
        {
            // Resolves the cached static language first so the list index below matches it.
            TryRetrieveCurrentLanguage();
            if (STATIC_LOCALIZED_STRINGS.ContainsKey(identifier))
            {
                // Each list holds one entry per StaticLanguage member in declaration order, fra
                // through chi, so the enum's integer value indexes the list; a list with fewer
                // entries would throw here.
                return STATIC_LOCALIZED_STRINGS[identifier][(int)_currentLanguage];
            }
            // Unknown identifiers return an empty string, which LocalizedString treats as having
            // no static text; a null identifier makes ContainsKey throw.
            return "";
        }

        public static string FormatMonth(DateTime time)
        {
            // Without a manager or a DateTimeLocHelper, the month name comes from "MMMM"
            // formatting under the current culture.
            DateTimeLocalization helper = LanguageManager.Instance != null ? LanguageManager.Instance.DateTimeLocHelper : null;
            if (helper != null)
            {
                // time.Month is 1-based, from 1 for January to 12.
                return helper.GetLocalizedMonth(time.Month);
            }

            return time.ToString("MMMM");
        }

        // ------- PRIVATE REGION
        private static string FormatTimeUnit(TimeSpanLocalization timeSpanUnits, HandledTimeSpanUnits handledTimeSpanUnits, UnitTextLength unitLength = UnitTextLength.Short)
        {
            if (timeSpanUnits != null)
            {
                return timeSpanUnits.GetLocalizedUnit(handledTimeSpanUnits, unitLength);
            }

            // Without a table the built-in DefaultUnits entry is used, and unitLength has no
            // effect.
            return TimeSpanLocalization.DefaultUnits[handledTimeSpanUnits];
        }

        /// <summary>
        /// Member names double as the codes TrySetCurrentLanguage compares against, and their
        /// implicit values 0 to 6 index the static string lists, so renaming or reordering members
        /// changes both matching and the text chosen.
        /// </summary>
        private enum StaticLanguage
        {
            fra,
            eng,
            ger,
            spa,
            ita,
            rus,
            chi,
        }

        /// <summary>
        /// Values are looked up by key in FORMATTED_SEPARATOR, so their order here does not matter.
        /// </summary>
        public enum TimeSeparator
        {
            None,
            Space,
            LineBreak,
            NonBreakingSpace
        }

        /// <summary>
        /// Returns "NN pt" or "NN pts" depending on plural, "-" when NN &lt;= 0
        /// </summary>
        public static string FormatPoints(float points)
        {
            // Truncation toward zero means 1.9 gives "1 pt" and 0.7 gives "-"; only exactly 1
            // takes the singular suffix.
            int intPoints = (int)points;
            return intPoints <= 0 ? "-" : intPoints <= 1 ? intPoints + " pt" : intPoints + " pts";
        }

        /// <summary>
        /// Stays eng until TryRetrieveCurrentLanguage resolves a language;
        /// RetrieveStaticLocalizedString and GetLocalizedMb both read it.
        /// </summary>
        private static StaticLanguage _currentLanguage = StaticLanguage.eng;
        /// <summary>
        /// Once true, the language is never read again, so later changes to the forced language or
        /// the culture do not reach the static table.
        /// </summary>
        private static bool _languageRetrieved = false;

        public static string GetLocalizedMb()
        {
            // Only French gets "Mo"; every other static language, including the default eng, gets
            // "MB".
            TryRetrieveCurrentLanguage();
            switch (_currentLanguage)
            {
                case StaticLanguage.fra:
                    return "Mo";
                default:
                    return "MB";
            }
        }

        public static IFormatProvider RetrieveSafeDateTimeFormatProvider()
        {
            System.Globalization.CultureInfo currentCulture = System.Globalization.CultureInfo.CurrentCulture;
            // A culture using UmAlQuraCalendar is replaced by the invariant culture, so dates are
            // formatted with its Gregorian calendar; any other culture is returned unchanged.
            if (currentCulture.Calendar is System.Globalization.UmAlQuraCalendar)
            {
                return System.Globalization.CultureInfo.InvariantCulture;
            }

            return currentCulture;
        }

        static void TryRetrieveCurrentLanguage()
        {
            if (!_languageRetrieved)
            {
                // A forced language code, when the manager exists and ForceLanguage is set, takes
                // priority over the device culture.
                if (LanguageManager.HasInstance && LanguageManager.Instance.ForceLanguage)
                {
                    TrySetCurrentLanguage(LanguageManager.Instance.ForcedLanguageCode);
                }
                else
                {
                    System.Globalization.CultureInfo currentCulture = LanguageManager.GetCurrentCulture();
                    // A null culture sets eng but leaves _languageRetrieved false, so the next
                    // call tries again.
                    if (currentCulture != null)
                    {
                        IReadOnlyDictionary<string, string> remmapping = null;
                        // Uses the manager's remapping table once the manager is initialized and
                        // the LocalizationCatalogConfiguration default before that, so the same
                        // culture can map differently depending on when the first call happens.
                        if (LanguageManager.HasInstance && LanguageManager.Instance.IsInitialized)
                        {
                            remmapping = LanguageManager.Instance.LanguageCodeRemappings;
                        }
                        else
                        {
                            remmapping = LocalizationCatalogConfiguration.DEFAULT_LANGUAGE_CODE_REMAPPING;
                        }
                        // The culture's three-letter ISO name is replaced when the table has an
                        // entry for it; the result must equal a StaticLanguage member name to be
                        // selected.
                        var languageCode = currentCulture.ThreeLetterISOLanguageName;
                        if (remmapping.TryGetValue(languageCode, out var remappedLanguageName))
                        {
                            languageCode = remappedLanguageName;
                        }

                        TrySetCurrentLanguage(languageCode);
                    }
                    else
                    {
                        _currentLanguage = StaticLanguage.eng;
                    }
                }
            }
        }

        private static void TrySetCurrentLanguage(string languageCode)
        {
            // Enum.GetValues returns members sorted by value; with implicit values 0 to 6 the loop
            // index equals the value, which makes the cast below correct.
            Array enumValues = Enum.GetValues(typeof(StaticLanguage));
            for (int i = 0; i < enumValues.Length; i++)
            {
                // Matching is an exact, case-sensitive comparison with the member name; any other
                // code falls through to eng.
                if (enumValues.GetValue(i).ToString() == languageCode)
                {
                    _currentLanguage = (StaticLanguage)i;
                    _languageRetrieved = true;
                    return;
                }
            }

            // Both paths mark the language as retrieved, so an unmatched code fixes eng for the
            // rest of the run.
            _currentLanguage = StaticLanguage.eng;
            _languageRetrieved = true;
        }

        private static readonly string RPM = "RPM";
    }

    /// <summary>
    /// Each serialized entry pairs a language code with a GameObject; the component activates the
    /// entries for the selected language and deactivates the rest, and Reset builds one child per
    /// code in LanguageManager.LANGUAGE_CODES.
    /// </summary>
    public class LocalizedGameObjectSelector : MonoBehaviour
    {
        /// <summary>
        /// Serialized so the code/object pairs can be edited in the Inspector; _isInitialized is
        /// not serialized and starts false in each loaded instance.
        /// </summary>
        [Serializable]
        private class LocalizedGameObject
        {
            public string LanguageCode => _languageCode;
            public GameObject GO
            {
                get
                {
                    return _go;
                }
                set
                {
                    _go = value;
                }
            }

            [SerializeField]
            private string _languageCode = string.Empty;

            [SerializeField]
            private GameObject _go;

            private bool _isInitialized;

            public LocalizedGameObject(string languageCode)
            {
                _languageCode = languageCode;
            }

            /// <summary>
            /// The first call, whether it activates or deactivates, runs Initialize once before
            /// toggling the object.
            /// </summary>
            public void SetActive(bool active)
            {
                if (_isInitialized == false)
                {
                    Initialize();
                }
                _go.SetActive(active);
            }

            private void Initialize()
            {
                // Only the "ara" entry is processed: each TextMeshProUGUI found under the object
                // has its text passed through ArabicFixer.Fix, once per entry because
                // _isInitialized stays true afterwards.
                if (_languageCode == "ara")
                {
                    foreach (var text in _go.GetComponentsInChildren<TMPro.TextMeshProUGUI>())
                    {
                        text.text = ArabicFixer.Fix(text.text);
                    }
                }
                _isInitialized = true;
            }
        }

        [SerializeField]
        private List<LocalizedGameObject> _localizedGameObjects;

        /// <summary>
        /// Starts empty so the first SelectLanguage always applies; it survives disable and enable,
        /// so re-enabling under an unchanged language skips the toggle pass.
        /// </summary>
        private string _currentLanguageCode = string.Empty;

        /// <summary>
        /// Applies the current selection before subscribing; LanguageManager.Instance must exist
        /// here and in OnDisable, since both dereference it directly.
        /// </summary>
        protected void OnEnable()
        {
            SelectLanguage(LanguageManager.Instance.SelectedLanguageCode);
            LanguageManager.Instance.LanguageChangedEvent += OnLanguageChanged;
        }

        protected void OnDisable()
        {
            LanguageManager.Instance.LanguageChangedEvent -= OnLanguageChanged;
        }

        private void OnLanguageChanged(string languageCode)
        {
            SelectLanguage(languageCode);
        }

        private void SelectLanguage(string languageCode)
        {
            // A repeated code is ignored, so toggling happens only when the language changes;
            // every entry whose code matches is activated.
            if (_currentLanguageCode != languageCode)
            {
                _currentLanguageCode = languageCode;
                foreach (var go in _localizedGameObjects)
                {
                    go.SetActive(go.LanguageCode == languageCode);
                }
            }
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor. It keeps existing
        /// entries and children, adds an entry or a child object only for codes that lack one, and
        /// points each entry at the child named after its code.
        /// </summary>
        private void Reset()
        {
            if (_localizedGameObjects == null)
            {
                _localizedGameObjects = new List<LocalizedGameObject>();
            }

            foreach (string languageCode in LanguageManager.LANGUAGE_CODES)
            {
                LocalizedGameObject localized = FindLocalization(languageCode);
                if (localized == null)
                {
                    localized = new LocalizedGameObject(languageCode);
                    _localizedGameObjects.Add(localized);
                }

                // Create AnchoredPositionTransform to be similar to an Image.
                GameObject languageObject = null;
                // A child already named after the code is reused as is, keeping its layout and
                // contents.
                Transform existingChild = transform.Find(languageCode);
                if (existingChild != null)
                {
                    languageObject = existingChild.gameObject;
                }
                else
                {
                    // A new child gets a RectTransform, is parented without keeping its world
                    // position, and ends up stretched over the parent with zero offsets.
                    languageObject = new GameObject(languageCode, new Type[] { typeof(RectTransform) });
                    languageObject.transform.SetParent(transform, false);
                    RectTransform transform2D = languageObject.transform as RectTransform;
                    RectTransform parent = this.transform as RectTransform;
                    transform2D.anchoredPosition = parent.position;
                    transform2D.anchorMin = new Vector2(0, 0);
                    transform2D.anchorMax = new Vector2(1, 1);
                    transform2D.pivot = new Vector2(0.5f, 0.5f);
                    transform2D.offsetMin = new Vector2(0, 0);
                    transform2D.offsetMax = new Vector2(0, 0);
                }

                localized.GO = languageObject;
            }
        }

        /// <summary>
        /// Linear scan that returns the first entry with the code, or null when none matches; Reset
        /// relies on null to create entries.
        /// </summary>
        private LocalizedGameObject FindLocalization(string languageCode)
        {
            foreach (var loc in _localizedGameObjects)
            {
                if (loc.LanguageCode == languageCode)
                {
                    return loc;
                }
            }
            return null;
        }
    }

    // Wrapper waiting for class to support id change at runtime and retrieve text automatically
    [Serializable]
    public class LocalizedString
    {
        /// <summary>
        /// Raised with the identifier and resolved text whenever ReloadText or SetIdentifier
        /// obtains text from the catalog or the static table.
        /// </summary>
        public delegate void TextLoadedDelegate(string identifier, string text);

        public string Identifier => _identifier;
        /// <summary>
        /// Reading Text retries Init until a loaded catalog is found; until then it returns the
        /// last stored text, empty by default.
        /// </summary>
        public string Text
        {
            get
            {
                if (!_initialized)
                {
                    Init();
                }
                return _text;
            }
        }

        /// <summary>
        /// Adding removes the handler first, so subscribing the same handler repeatedly leaves one
        /// subscription and it runs once per raise.
        /// </summary>
        public event TextLoadedDelegate TextLoadedEvent
        {
            add
            {
                _textLoadedEvent -= value;
                _textLoadedEvent += value;
            }
            remove => _textLoadedEvent -= value;
        }
        private TextLoadedDelegate _textLoadedEvent;

        /// <summary>
        /// Only the identifier is serialized; the catalog, cached text and pending state are
        /// rebuilt at runtime.
        /// </summary>
        [Drasario.Serialization.DtdSerializeField]
        [SerializeField]
        private string _identifier = string.Empty;
        /// <summary>
        /// Identifier requested while no catalog was available; OnTextloaded applies it.
        /// </summary>
        private string _pendingIdentifier = null;
        private LocalizationCatalog _catalog = null;
        private string _text = string.Empty;
        private bool _initialized = false;

        /// <summary>
        /// Each instance registers itself with the LocalizedStringsManager singleton on
        /// construction.
        /// </summary>
        public LocalizedString()
        {
            TrueSingleton<LocalizedStringsManager>.Instance.Register(this);
        }

        /// <summary>
        /// Copies only the identifier, so the new instance finds its own catalog and text lazily
        /// through Init.
        /// </summary>
        public LocalizedString(LocalizedString other) : this()
        {
            // We copy only what is serialized
            _identifier = other._identifier;
        }

        /// <summary>
        /// Returns true only when the identifier was accepted from the catalog, the placeholder
        /// database or the static table. Example: with no catalog yet and "COMMON_QUIT", the
        /// identifier is stored as pending, the static table supplies its text at once, and true is
        /// returned.
        /// </summary>
        public bool SetIdentifier(string identifier)
        {
            bool success;
            // Init may find the catalog now; if it is still missing, the branch below defers the
            // request.
            Init();
            // We don't have a catalog : we'll try to find it
            if (_catalog == null)
            {
                // The deferred identifier is applied when _textLoadedEvent next fires, which
                // happens when ReloadText obtains catalog or static text for the current
                // identifier, for instance after OnCatalogLoaded.
                _pendingIdentifier = identifier;
                TextLoadedEvent += OnTextloaded;
                success = false;
            }
            else if (_catalog.HasString(identifier))
            {
                // The identifier changes only after it is found; an unknown identifier leaves the
                // previous identifier and text in place unless the static table knows it.
                _identifier = identifier;
                ReloadText();
                success = true;
            }
            else if (TrueSingleton<PlaceholderLocalizationStringsDatabase>.Instance.Contains(identifier))
            {
                _identifier = identifier;
                ReloadText();
                success = true;
            }
            else
            {
                success = false;
            }

            // Fallback on static strings
            if (!success)
            {
                // The static table is queried once to test and once to read; both lookups depend
                // only on the identifier and the cached language, so they return the same text.
                if (!string.IsNullOrEmpty(LocalizationTools.RetrieveStaticLocalizedString(identifier)))
                {
                    _identifier = identifier;
                    _text = LocalizationTools.RetrieveStaticLocalizedString(_identifier);
                    // Cancels any deferred request, since static text already satisfies it, before
                    // notifying listeners.
                    TextLoadedEvent -= OnTextloaded;
                    _textLoadedEvent?.Invoke(_identifier, _text);
                    success = true;
                }
                else
                {
                    success = false;
                }
            }

            return success;
        }

        private void OnTextloaded(string identifier, string text)
        {
            // Unsubscribes before calling SetIdentifier so that a raise from the nested call does
            // not run this handler again.
            TextLoadedEvent -= OnTextloaded;
            // Prefers the stored pending identifier and otherwise uses the identifier carried by
            // the event.
            string pendingIdentifier = _pendingIdentifier ?? identifier;
            _pendingIdentifier = null;
            SetIdentifier(pendingIdentifier);
        }

        /// <summary>
        /// Stays uninitialized, and is retried on each call, until a catalog exists and reports
        /// IsCatalogLoaded; a catalog found but not yet loaded is cached for later calls.
        /// </summary>
        public void Init()
        {
            if (!_initialized)
            {
                if (_catalog == null)
                {
                    _catalog = RetrieveCatalog();
                }

                if (_catalog != null && _catalog.IsCatalogLoaded)
                {
                    ReloadText();
                    _initialized = true;
                }
            }
        }

        /// <summary>
        /// Copies the catalog, cached text and initialized flag along with the identifier, but
        /// neither the pending identifier nor event subscribers.
        /// </summary>
        public void Copy(LocalizedString locString)
        {
            _identifier = locString._identifier;
            _catalog = locString._catalog;
            _text = locString._text;
            _initialized = locString._initialized;
        }

        /// <summary>
        /// Sources are tried in this order: catalog text for the selected language, placeholder
        /// database text for identifiers missing from the catalog, then the static table. Only
        /// catalog and static results raise _textLoadedEvent; a placeholder sets _text without
        /// notifying.
        /// </summary>
        public void ReloadText()
        {
            bool success = false;
            // With no catalog or no identifier, the static fallback below is the only source
            // tried.
            if (_catalog == null || _identifier == string.Empty)
            {
                success = false;
            }
            else if (!_catalog.HasString(_identifier))
            {
                // This locstr is a placeholder
                if (TrueSingleton<PlaceholderLocalizationStringsDatabase>.Instance.Contains(_identifier))
                {
                    _text = TrueSingleton<PlaceholderLocalizationStringsDatabase>.Instance.GetString(_identifier);
                    success = true;
                }
                else
                {
                    // Only a warning is logged, and the static table is still tried below.
                    IDrasarioLogger.LogWarning<CoreTags.Localizations>(GetType().Name,
                        "Catalog doesn't contain string entry : " + _identifier, null);
                    success = false;
                }
            }
            else if (_catalog.HasLocalization(_catalog.SelectedLanguageCode))
            {
                // Reached only when the catalog has the entry and a localization for its selected
                // language; otherwise _text keeps its previous value unless static text exists.
                _text = _catalog.GetString(_identifier);
                _textLoadedEvent?.Invoke(_identifier, _text);
                success = true;
            }
            else
            {
                success = false;
            }

            // Fallback on static strings
            if (!success)
            {
                if (!string.IsNullOrEmpty(LocalizationTools.RetrieveStaticLocalizedString(_identifier)))
                {
                    _text = LocalizationTools.RetrieveStaticLocalizedString(_identifier);
                    // Drops a deferred SetIdentifier request, as SetIdentifier does when static
                    // text is found.
                    TextLoadedEvent -= OnTextloaded;
                    _textLoadedEvent?.Invoke(_identifier, _text);
                }
            }
        }

        /// <summary>
        /// Catalogs of other types are ignored; a LocalizationCatalog replaces the cached one and
        /// the text is reloaded from it, without setting the initialized flag.
        /// </summary>
        public void OnCatalogLoaded(ICatalog catalog)
        {
            if (catalog is LocalizationCatalog localizationCatalog)
            {
                _catalog = localizationCatalog;
                ReloadText();
            }
        }

        /// <summary>
        /// The code argument is not used: ReloadText reads the catalog's SelectedLanguageCode,
        /// while static fallback text stays in the language LocalizationTools cached.
        /// </summary>
        public void OnLanguageChanged(string languageCode)
        {
            ReloadText();
        }
        /// <summary>
        /// Two instances are equal when their identifiers match by ordinal string comparison;
        /// anything that is not a LocalizedString, null included, is unequal.
        /// </summary>
        public override bool Equals(object otherLocalizedString)
        {
            var castedOtherLocalizedString = otherLocalizedString as LocalizedString;

            if (castedOtherLocalizedString == null) 
            {
                return false;
            }

            if (_identifier.Equals(castedOtherLocalizedString._identifier)) 
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private LocalizationCatalog RetrieveCatalog()
        {
            // Returns null when no DatabaseManager instance exists, which makes SetIdentifier
            // defer and leaves Init uninitialized.
            return DatabaseManager.HasInstance == true ? DatabaseManager.Instance.GetCatalog<LocalizationCatalog>() : null;
        }
    }
}
