/*
 * Collects string constants for inline icons and currency symbols used in label text. Most icon
 * entries are TextMeshPro rich-text tags that draw the sprite at index N from the sprite asset
 * assigned to the text, usually wrapped in a color tag. The currency entries are plain characters
 * drawn from the font, and a final group holds empty strings. Callers concatenate these into
 * labels, so an icon shows only when that label's sprite asset has a sprite at the given index.
 */
namespace Drasario.Core.UI
{
    /// <summary>
    /// These are static readonly fields rather than const, so they are set when the type is
    /// initialized and cannot be used where a compile-time constant is required, such as switch
    /// case labels.
    /// </summary>
    public static class TextIcon
    {
        /// <summary>
        /// Each colored entry closes its own color tag, so the color change does not carry over to
        /// the text that follows the icon.
        /// </summary>
        public static readonly string RESOURCE_POINTS     = "<color=white><sprite=0></color>";
        public static readonly string CUPS_POINTS         = "<color=white><sprite=1></color>";
        public static readonly string ACHIEVEMENTS        = "<color=white><sprite=2></color>";
        public static readonly string F1_TICKETS          = "<color=white><sprite=3></color>";
        public static readonly string PERFORMANCES        = "<color=white><sprite=4></color>";
        public static readonly string FACEBOOK            = "<color=white><sprite=5></color>";
        public static readonly string GAME_CENTER         = "<color=white><sprite=6></color>";
        public static readonly string GOOGLE_PLAY         = "<color=white><sprite=7></color>";
        public static readonly string SETTINGS            = "<color=white><sprite=8></color>";
        public static readonly string TIME                = "<color=white><sprite=9></color>";
        /// <summary>
        /// Index 10 is skipped, and the indices in this class are not contiguous, so a new icon's
        /// index has to be checked against the sprite asset rather than inferred from its
        /// neighbors.
        /// </summary>
        public static readonly string LOCK                = "<color=white><sprite=11></color>";
        public static readonly string INFINITY            = "<color=white><sprite=12></color>";
        public static readonly string GOOGLEPLUS          = "<color=white><sprite=13></color>";
        public static readonly string TWITTER             = "<color=white><sprite=14></color>";

        /// <summary>
        /// Sets the color inside the sprite tag through its color attribute instead of a
        /// surrounding color tag.
        /// </summary>
        public static readonly string XP_CURRENCY         = "<sprite=27 color=#FECA00>";
        /// <summary>
        /// tint=1 makes the sprite take the current text color, so this icon follows whatever color
        /// is in effect around it.
        /// </summary>
        public static readonly string XP_LEVEL            = "<sprite=27 tint=1>"; // use the @tint parameter
        public static readonly string F1_LOGO             = "<color=white><sprite=26 tint></color>";

        public static readonly string ICON_INFOS          = "<sprite=28>";
        
        /// <summary>
        /// This button-glyph group uses indices 44 to 52; the following groups resume at 53 and 60,
        /// so 56 to 59 are not used here.
        /// </summary>
        public static readonly string MFI_A               = "<color=white><sprite=44></color>";
        public static readonly string MFI_B               = "<color=white><sprite=45></color>";
        public static readonly string MFI_A_PRESSED       = "<color=white><sprite=46></color>";
        public static readonly string MFI_Y               = "<color=white><sprite=47></color>";
        public static readonly string MFI_PAUSE           = "<color=white><sprite=48></color>";
        public static readonly string MFI_STICK_LEFT      = "<color=white><sprite=49></color>";
        public static readonly string MFI_STICK_RIGHT     = "<color=white><sprite=50></color>";
        public static readonly string MFI_R2              = "<color=white><sprite=51></color>";
        public static readonly string MFI_L2              = "<color=white><sprite=52></color>";

        public static readonly string APPLETV_TOUCH       = "<color=white><sprite=53></color>";
        public static readonly string APPLETV_MENU        = "<color=white><sprite=54></color>";
        public static readonly string APPLETV_PLAYPAUSE   = "<color=white><sprite=55></color>";

        /// <summary>
        /// Indices in this block run from 60 to 69 but skip 63, 67 and 68.
        /// </summary>
        public static readonly string INJOB               = "<color=white><sprite=60></color>";
        public static readonly string APPLETV_TOUCH_MOVE  = "<color=white><sprite=61></color>";
        public static readonly string APPLETV_TOUCH_UNPRESS = "<color=white><sprite=62></color>";
        public static readonly string MECHANIC            = "<color=white><sprite=64></color>";
        public static readonly string BUILD               = "<color=white><sprite=65></color>";
        public static readonly string RESEARCH            = "<color=white><sprite=66></color>";
        /// <summary>
        /// This is the only entry wrapped in a black color tag instead of white.
        /// </summary>
        public static readonly string LOCKBLACK           = "<color=black><sprite=69></color>";

        // CARBON
        public static readonly string LEAGUE_POINTS       = "<color=white><sprite=70></color>";
        /// <summary>
        /// The index jumps from 70 to 83 between these point icons.
        /// </summary>
        public static readonly string EVENT_POINTS        = "<color=white><sprite=83></color>";
        public static readonly string LEGEND_POINTS       = "<color=white><sprite=84></color>";

        /// <summary>
        /// These are plain Unicode text, not sprites, so they render from the font; the font asset
        /// or one of its fallbacks must contain these characters.
        /// </summary>
        public static readonly string CURRENCY_DOLLAR     = "$";  // MercuryView.CURRENCY.DOLLAR = 0,
        public static readonly string CURRENCY_EURO       = "€";  // MercuryView.CURRENCY.EURO,
        public static readonly string CURRENCY_POUND      = "£";  // MercuryView.CURRENCY.POUND,
        public static readonly string CURRENCY_YEN        = "¥";  // MercuryView.CURRENCY.YEN,
        /// <summary>
        /// Yen and yuan share the same character, as do dollar and escudo and the four rupee
        /// entries, so a symbol string cannot be mapped back to a single currency.
        /// </summary>
        public static readonly string CURRENCY_YUAN       = "¥";  // MercuryView.CURRENCY.YUAN,
        public static readonly string CURRENCY_FRANC      = "₣";  // MercuryView.CURRENCY.FRANC,
        public static readonly string CURRENCY_WON        = "₩";  // MercuryView.CURRENCY.WON,
        public static readonly string CURRENCY_PESO       = "₱";  // MercuryView.CURRENCY.PESO,
        public static readonly string CURRENCY_INDIAN_RUPEE = "₹";  // MercuryView.CURRENCY.INDIAN_RUPEE,
        public static readonly string CURRENCY_DRAM       = "֏";  // MercuryView.CURRENCY.DRAM,
        public static readonly string CURRENCY_NEW_MANAT  = "₼";  // MercuryView.CURRENCY.NEW_MANAT,
        /// <summary>
        /// Some symbols are several letters long, like this two-letter entry and the denar ones, so
        /// code must not assume a symbol has length 1.
        /// </summary>
        public static readonly string CURRENCY_LEV        = "лв";  // MercuryView.CURRENCY.LEV,
        public static readonly string CURRENCY_COLON      = "₡";  // MercuryView.CURRENCY.COLON,
        public static readonly string CURRENCY_ESCUDO     = "$";  // MercuryView.CURRENCY.ESCUDO,
        /// <summary>
        /// This string begins with a tab character before the symbol, as do the riel, kip, tugrik,
        /// naira and taka entries; width or trimming logic will see that extra leading character.
        /// </summary>
        public static readonly string CURRENCY_NEW_SHEKEL = "\t₪";  // MercuryView.CURRENCY.NEW_SHEKEL,
        public static readonly string CURRENCY_RIEL       = "\t៛";  // MercuryView.CURRENCY.RIEL,
        public static readonly string CURRENCY_TENGE      = "₸";  // MercuryView.CURRENCY.TENGE,
        public static readonly string CURRENCY_KIP        = "\t₭";  // MercuryView.CURRENCY.KIP,
        public static readonly string CURRENCY_SRI_LANKA_RUPEE = "₨";  // MercuryView.CURRENCY.SRI_LANKA_RUPEE,
        public static readonly string CURRENCY_DENAR      = "ден";  // MercuryView.CURRENCY.DENAR,
        public static readonly string CURRENCY_SERBIAN_DENAR = "дин";  // MercuryView.CURRENCY.SERBIAN_DENAR,
        public static readonly string CURRENCY_TUGRIK     = "\t₮";  // MercuryView.CURRENCY.TUGRIK,
        public static readonly string CURRENCY_MAURITIUS_RUPEE = "₨";  // MercuryView.CURRENCY.MAURITIUS_RUPEE,
        public static readonly string CURRENCY_NAIRA      = "\t₦";  // MercuryView.CURRENCY.NAIRA,
        public static readonly string CURRENCY_NEPALESE_RUPEE = "₨";  // MercuryView.CURRENCY.NEPALESE_RUPEE,
        public static readonly string CURRENCY_PAKISTAN_RUPEE = "₨";  // MercuryView.CURRENCY.PAKISTAN_RUPEE,
        public static readonly string CURRENCY_GUARANI    = "₲";  // MercuryView.CURRENCY.GUARANI,
        public static readonly string CURRENCY_RUBLE      = "₽";  // MercuryView.CURRENCY.RUBLE,
        public static readonly string CURRENCY_BAHT       = "฿";  // MercuryView.CURRENCY.BAHT,
        public static readonly string CURRENCY_LIRA       = "₺";  // MercuryView.CURRENCY.LIRA,
        public static readonly string CURRENCY_HRYVNIA    = "₴";  // MercuryView.CURRENCY.HRYVNIA,
        public static readonly string CURRENCY_DONG       = "₫";  // MercuryView.CURRENCY.DONG,
        public static readonly string CURRENCY_TAKA       = "\t৳";  // MercuryView.CURRENCY.TAKA,
        /// <summary>
        /// A question mark is the value for the unknown case.
        /// </summary>
        public static readonly string CURRENCY_UNKNOWN_ARABIC = "?";

        /// <summary>
        /// The glyphs from here to 1032 fill indices 85 to 115 with no gaps.
        /// </summary>
        public static readonly string SWITCH_STICK_RIGHT  = "<color=white><sprite=85></color>";
        public static readonly string SWITCH_STICK_LEFT   = "<color=white><sprite=86></color>";
        public static readonly string SWITCH_DPAD_GLOBAL_UP = "<color=white><sprite=87></color>";
        public static readonly string SWITCH_DPAD_GLOBAL_DOWN = "<color=white><sprite=88></color>";
        public static readonly string SWITCH_DPAD_GLOBAL_RIGHT = "<color=white><sprite=89></color>";
        public static readonly string SWITCH_DPAD_GLOBAL_LEFT = "<color=white><sprite=90></color>";
        public static readonly string SWITCH_A            = "<color=white><sprite=91></color>";
        public static readonly string SWITCH_B            = "<color=white><sprite=92></color>";
        public static readonly string SWITCH_X            = "<color=white><sprite=93></color>";
        public static readonly string SWITCH_Y            = "<color=white><sprite=94></color>";
        public static readonly string SWITCH_HOME         = "<color=white><sprite=95></color>";
        public static readonly string SWITCH_DPAD_UP      = "<color=white><sprite=96></color>";
        public static readonly string SWITCH_DPAD_DOWN    = "<color=white><sprite=97></color>";
        public static readonly string SWITCH_DPAD_RIGHT   = "<color=white><sprite=98></color>";
        public static readonly string SWITCH_DPAD_LEFT    = "<color=white><sprite=99></color>";
        public static readonly string SWITCH_L            = "<color=white><sprite=100></color>";
        public static readonly string SWITCH_R            = "<color=white><sprite=101></color>";
        public static readonly string SWITCH_ZL           = "<color=white><sprite=102></color>";
        public static readonly string SWITCH_ZR           = "<color=white><sprite=103></color>";
        public static readonly string SWITCH_MINUS        = "<color=white><sprite=104></color>";
        public static readonly string SWITCH_PLUS         = "<color=white><sprite=105></color>";
        public static readonly string SWITCH_BUTTON_GLOBAL_UP = "<color=white><sprite=106></color>";
        public static readonly string SWITCH_BUTTON_GLOBAL_DOWN = "<color=white><sprite=107></color>";
        public static readonly string SWITCH_BUTTON_GLOBAL_RIGHT = "<color=white><sprite=108></color>";
        public static readonly string SWITCH_BUTTON_GLOBAL_LEFT = "<color=white><sprite=109></color>";
        public static readonly string SWITCH_SL           = "<color=white><sprite=110></color>";
        public static readonly string SWITCH_SR           = "<color=white><sprite=111></color>";
        public static readonly string SWITCH_STICK_RIGHT_BUTTON = "<color=white><sprite=112></color>";
        public static readonly string SWITCH_STICK_LEFT_BUTTON = "<color=white><sprite=113></color>";
        public static readonly string SWITCH_STICK_NEUTRAL = "<color=white><sprite=114></color>";
        public static readonly string SWITCH_STICK_NEUTRAL_BUTTON = "<color=white><sprite=115></color>";

        /// <summary>
        /// Index 116 is the highest sprite index referenced in this class.
        /// </summary>
        public static readonly string ICON_SAVE = "<color=white><sprite=116></color>";

        /// <summary>
        /// From here to the end, every entry is string.Empty rather than a sprite tag.
        /// </summary>
        public static readonly string GOLD                = string.Empty;
        public static readonly string BLASON_A            = string.Empty;
        public static readonly string BLASON_B            = string.Empty;
        public static readonly string BLASON_C            = string.Empty;
        public static readonly string BLASON_D            = string.Empty;
        public static readonly string BLASON_A1           = string.Empty;
        public static readonly string BLASON_A2           = string.Empty;
        public static readonly string BLASON_A3           = string.Empty;
        public static readonly string BLASON_B1           = string.Empty;
        public static readonly string BLASON_B2           = string.Empty;
        public static readonly string BLASON_B3           = string.Empty;
        public static readonly string BLASON_C1           = string.Empty;
        public static readonly string BLASON_C2           = string.Empty;
        public static readonly string BLASON_C3           = string.Empty;
        public static readonly string BLASON_D1           = string.Empty;
        public static readonly string BLASON_D2           = string.Empty;
        public static readonly string BLASON_D3           = string.Empty;
        public static readonly string REWIND              = string.Empty;
        public static readonly string STAR                = string.Empty;
        public static readonly string BUTTON_MAP          = string.Empty;
    }
}
