/*
 * Builds a fixed table once in the static constructor, before the class is first used, that maps
 * each placeholder token to its TextIcon string. It also provides a separate helper that picks the
 * social network icon for the running platform; the table does not use that helper.
 */
using Drasario.Core.UI;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core.Localization
{
    /// <summary>
    /// Maps the %%ICON_...%% tokens used in texts to the TextIcon strings that replace them.
    /// </summary>
    public static class StaticReservedStrings
    {
        /// <summary>
        /// Readonly fixes only the reference, so callers can still add or remove entries. Lookups
        /// use the default string comparer, so they are ordinal and case-sensitive, and a token
        /// must match exactly, including the surrounding %% marks.
        /// </summary>
        public static readonly Dictionary<string, string> ALL;

        /// <summary>
        /// Returns an empty string rather than null when no platform-specific icon applies, so the
        /// result can be concatenated without a check.
        /// </summary>
        public static string GetOsDependentSocialNetworkIcon()
        {
            // The platform's own social network: Game Center on Apple devices, Google Play on
            // Android, none elsewhere.
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                case RuntimePlatform.tvOS:
                    return TextIcon.GAME_CENTER;
                case RuntimePlatform.Android:
                    return TextIcon.GOOGLE_PLAY;
                default:
                    // Every other runtime platform, including the editor players, ends up here.
                    return string.Empty;
            }
        }

        /// <summary>
        /// The dictionary is filled once in the static constructor; Add throws on a duplicate
        /// token, which would make the whole type fail to initialise.
        /// </summary>
        static StaticReservedStrings()
        {
            // The entries go into a local dictionary that is assigned to ALL only after the last
            // Add succeeds.
            var dict = new Dictionary<string, string>();
            dict.Add("%%ICON_F1_LOGO%%", TextIcon.F1_LOGO);
            dict.Add("%%ICON_RESOURCE_POINTS%%", TextIcon.RESOURCE_POINTS);
            dict.Add("%%ICON_CUPS_POINTS%%", TextIcon.CUPS_POINTS);
            dict.Add("%%ICON_ACHIEVEMENTS%%", TextIcon.ACHIEVEMENTS);
            dict.Add("%%ICON_F1_TICKET%%", TextIcon.F1_TICKETS);
            dict.Add("%%ICON_PERFORMANCES%%", TextIcon.PERFORMANCES);
            dict.Add("%%ICON_FACEBOOK%%", TextIcon.FACEBOOK);
            // These two tokens map to their icons on every platform, regardless of what
            // GetOsDependentSocialNetworkIcon returns.
            dict.Add("%%ICON_GAME_CENTER%%", TextIcon.GAME_CENTER);
            dict.Add("%%ICON_GOOGLE_PLAY%%", TextIcon.GOOGLE_PLAY);
            dict.Add("%%ICON_SETTINGS%%", TextIcon.SETTINGS);
            dict.Add("%%ICON_TIME%%", TextIcon.TIME);
            dict.Add("%%ICON_STAR%%", TextIcon.STAR);
            dict.Add("%%ICON_LOCK%%", TextIcon.LOCK);
            dict.Add("%%ICON_MFI_A%%", TextIcon.MFI_A);
            dict.Add("%%ICON_MFI_B%%", TextIcon.MFI_B);
            dict.Add("%%ICON_MFI_A_PRESSED%%", TextIcon.MFI_A_PRESSED);
            dict.Add("%%ICON_MFI_Y%%", TextIcon.MFI_Y);
            dict.Add("%%ICON_MFI_PAUSE%%", TextIcon.MFI_PAUSE);
            dict.Add("%%ICON_MFI_STICK_LEFT%%", TextIcon.MFI_STICK_LEFT);
            dict.Add("%%ICON_MFI_STICK_RIGHT%%", TextIcon.MFI_STICK_RIGHT);
            dict.Add("%%ICON_MFI_R2%%", TextIcon.MFI_R2);
            dict.Add("%%ICON_MFI_L2%%", TextIcon.MFI_L2);
            // Token names and TextIcon names do not always match: APPLE_TV versus APPLETV, MAP
            // versus BUTTON_MAP, and singular tokens for plural constants. So look up the constant
            // for each new entry instead of deriving it from the token.
            dict.Add("%%ICON_APPLE_TV_MENU%%", TextIcon.APPLETV_MENU);
            dict.Add("%%ICON_APPLE_TV_PLAYPAUSE%%", TextIcon.APPLETV_PLAYPAUSE);
            dict.Add("%%ICON_APPLE_TV_TOUCH%%", TextIcon.APPLETV_TOUCH);
            dict.Add("%%ICON_APPLE_TV_TOUCH_MOVE%%", TextIcon.APPLETV_TOUCH_MOVE);
            dict.Add("%%ICON_APPLE_TV_TOUCH_UNPRESS%%", TextIcon.APPLETV_TOUCH_UNPRESS);
            dict.Add("%%ICON_MAP%%", TextIcon.BUTTON_MAP);
            dict.Add("%%ICON_MECHANIC%%", TextIcon.MECHANIC);
            dict.Add("%%ICON_BUILD%%", TextIcon.BUILD);
            dict.Add("%%ICON_RESEARCH%%", TextIcon.RESEARCH);
            dict.Add("%%ICON_LEAGUE_POINT%%", TextIcon.LEAGUE_POINTS);
            dict.Add("%%ICON_EVENT_POINT%%", TextIcon.EVENT_POINTS);
            dict.Add("%%ICON_LEGEND_POINT%%", TextIcon.LEGEND_POINTS);
            dict.Add("%%ICON_SAVE%%", TextIcon.ICON_SAVE);
            dict.Add("%%ICON_XP%%", TextIcon.XP_LEVEL);
            dict.Add("%%ICON_INFOS%%", TextIcon.ICON_INFOS);
            ALL = dict;
        }
    }
}
