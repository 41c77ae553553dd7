/*
 * Builds display strings for a GCU3Currency. For the supported styles it looks up the currency's
 * text icon and writes the icon, a space, then the amount with grouped thousands. All calls share
 * one static StringBuilder, which is cleared at the start of each format and copied out with
 * ToString.
 */
using System;
using System.Globalization;
using System.Text;
using Drasario.Common;
using Drasario.GCU3.Game;
using Drasario.GCU3.UI;
using Drasario.Game;
using UnityEngine;

namespace Drasario.GCU3.Tools
{
    public static class GCU3StringFormattingHelper
    {
        #region Fields

        private static StringBuilder _stringBuilder = new StringBuilder();

        #endregion

        #region Methods

        public static string FormatGCU3Currency(GCU3Currency currency, CurrencyFormatStyle style, bool hasEnoughCurrency = true)
        {
            switch (style)
            {
                case CurrencyFormatStyle.ICON:
                case CurrencyFormatStyle.ICON_SCALE:
                case CurrencyFormatStyle.WithIcon:
                case CurrencyFormatStyle.IconSmaller:
                case CurrencyFormatStyle.TextMeshPro_SkinnyFont:
                case CurrencyFormatStyle.HTMLColor:
                case CurrencyFormatStyle.FrontEndPurchase:
                case CurrencyFormatStyle.FrontEndReward:
                    _stringBuilder.Length = 0;

                    // A missing icon is logged, and formatting still goes on with whatever
                    // iconString holds.
                    if (!GCU3TextIcon.TryGetTextIconString(currency.CurrencyTypeId, hasEnoughCurrency, out var iconString))
                        IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(GCU3StringFormattingHelper), $"Could not retrieve icon for currency type : {currency.CurrencyTypeId}.");

                    AppendCurrencyCount(ref _stringBuilder, currency.Credits, currency.Credits, iconString);

                    return _stringBuilder.ToString();
            }

            // Only the icon styles (and the text and colour styles with their icon) are handled; any other style throws.
            throw new ArgumentOutOfRangeException(nameof(style), style, "Unsupported currency format style.");
        }

        #endregion

        #region Routines
        
        private static void AppendCurrencyCount(ref StringBuilder stringBuilder, int possessed, int price, string iconString)
        {
            // Separates this entry from earlier text; after the reset in FormatGCU3Currency the
            // builder is empty, so no space is added on that path.
            if (stringBuilder.Length != 0)
                stringBuilder.Append(' ');

            var canAfford = (possessed >= price);

            FormatCurrency(ref stringBuilder, price, iconString, canAfford);
        }

        private static void FormatCurrency(ref StringBuilder stringBuilder, int amount, string iconString, bool canAfford)
        {
            stringBuilder.Append(iconString);
            stringBuilder.Append(' ');
            // N0 groups thousands with no decimals in the default thread culture, e.g. 12500
            // becomes "12,500" under an English culture; when that culture is unset, the current
            // culture applies.
            stringBuilder.Append(string.Format(CultureInfo.DefaultThreadCurrentCulture, "{0:N0}", amount));
        }

        #endregion
    }
}
