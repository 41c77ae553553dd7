/*
 * Stateless UI utilities that map lists of localized strings to their texts or identifiers, turn 1
 * to 3999 into Roman numerals, build a player display name and clear a render texture to a color.
 * The player name first uses the logged-in store nickname, then a localized pattern, then a
 * hard-coded fallback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.StoreCommon;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public static class GCU3UIHelper
    {
        public static List<string> ComputeLocalizedTextsList(in IReadOnlyList<LocalizedString> localizedStringsList)
        {
            List<string> result = new List<string>();
            // A null input list yields a new empty list rather than null.
            if (localizedStringsList == null)
            {
                return result;
            }

            for (int i = 0, count = localizedStringsList.Count; i < count; i++)
            {
                LocalizedString localizedString = localizedStringsList[i];
                // Null entries map to an empty string, so each output index matches its input
                // index.
                string value = localizedString == null ? string.Empty : localizedString.Text;
                result.Add(value);
            }

            return result;
        }

        public static List<string> ComputeLocalizedTextIdentifiersList(
            in IReadOnlyList<LocalizedString> localizedStringsList)
        {
            List<string> result = new List<string>();
            if (localizedStringsList == null)
            {
                return result;
            }

            for (int i = 0, count = localizedStringsList.Count; i < count; i++)
            {
                LocalizedString localizedString = localizedStringsList[i];
                // This works like ComputeLocalizedTextsList but collects Identifier instead of
                // Text.
                string value = localizedString == null ? string.Empty : localizedString.Identifier;
                result.Add(value);
            }

            return result;
        }

        public static string GetRomanNumeralText(int value)
        {
            // Values outside 1 to 3999 are logged as errors and return an empty string.
            if (value < 1 || value > 3999)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"Can't convert [{value}] to roman numeral.");
                return string.Empty;
            }

            (int, string)[] integerToRomanNumeralLookup =
            {
                (1000, "M"),
                (900, "CM"),
                (500, "D"),
                (400, "CD"),
                (100, "C"),
                (90, "XC"),
                (50, "L"),
                (40, "XL"),
                (10, "X"),
                (9, "IX"),
                (5, "V"),
                (4, "IV"),
                (1, "I")
            };

            StringBuilder result = new StringBuilder();

            // Greedy subtraction walks from the largest value down, and pairs such as (900, CM)
            // give the subtractive forms. For example, 1994 takes M and leaves 994, then CM leaves
            // 94, XC leaves 4, and IV leaves 0, giving MCMXCIV.
            foreach ((int divisor, string symbol) entry in integerToRomanNumeralLookup)
            {
                int divisor = entry.divisor;
                string symbol = entry.symbol;

                while (value >= divisor)
                {
                    result.Append(symbol);
                    value -= divisor;
                }
            }

            return result.ToString();
        }

        #region Player Name

        public static string PLAYER_NAME = "Player";
        public static string PLAYERS_NB_LOCALIZED_KEY = "COMMON_PLAYER_NB";

        public static string GetPlayerName(bool isSplitScreen = false, int playerIndex = 0)
        {
            // Outside split screen, a logged-in store login service with a non-empty nickname
            // takes precedence over every other source.
            if (!isSplitScreen && StoreSingleton.HasInstance &&
                StoreSingleton.Instance.TryGetService(out ILoginStoreService loginService)
                && loginService.IsLoggedIn
                && !string.IsNullOrEmpty(loginService.Nickname))
            {
                return loginService.Nickname;
            }

            string playerNameProfile1 = string.Empty;

            LocalizationCatalog gameModelocalizationCatalog = DatabaseManager.Instance.GetCatalog<LocalizationCatalog>();

            if (gameModelocalizationCatalog != null &&
                gameModelocalizationCatalog.HasString(PLAYERS_NB_LOCALIZED_KEY))
            {
                playerNameProfile1 = gameModelocalizationCatalog.GetString(PLAYERS_NB_LOCALIZED_KEY);
                // In split screen the %%playerNumber%% token in the localized pattern becomes the
                // one-based number, so index 0 gives 1. In solo mode the token is removed.
                if (isSplitScreen == true)
                {
                    // Split screen
                    playerNameProfile1 = playerNameProfile1.Replace("%%playerNumber%%", (playerIndex + 1).ToString());
                }
                else
                {
                    // Solo mode
                    playerNameProfile1 = playerNameProfile1.Replace("%%playerNumber%%", "");
                }
            }
            else
            {
                // Without the catalog or its key, split screen gives Player_ followed by the index
                // as passed, so index 0 gives Player_0. Solo mode gives PLAYER_NAME.
                if (isSplitScreen == true)
                {
                    // Split screen
                    playerNameProfile1 = $"Player_{playerIndex}";
                }
                else
                {
                    // Solo mode
                    playerNameProfile1 = PLAYER_NAME;
                }
            }

            return playerNameProfile1;
        }

        #endregion

        public static void ClearRenderTexture(in RenderTexture renderTexture)
        {
            ClearRenderTexture(renderTexture, Color.black);
        }

        public static void ClearRenderTexture(in RenderTexture renderTexture, Color fillColor)
        {
            // The previously active target is saved and restored so the clear does not redirect
            // later rendering. GL.Clear here clears both depth and color.
            var prevRT = RenderTexture.active;
            RenderTexture.active = renderTexture;
            GL.Clear(true, true, fillColor);
            RenderTexture.active = prevRT;
        }
    }
}
