/*
 * Builds TextMeshPro rich-text strings that show a currency's sprite icon, coloured to show
 * whether the player can afford a cost. TryGetTextIconString looks the currency up in
 * CurrencyTypeDataSettings and matches its id against the ids held by CurrencyTypeDataMapper to
 * pick a sprite tag. It wraps that tag in the currency's "enough" colour. Both public methods then
 * share the private GetColoredCurrencyText, which adds a "not enough" colour tag only when the
 * player is short.
 */
using System.Text;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public static class GCU3TextIcon
    {
        /// <summary>
        /// Each constant is a TextMeshPro sprite tag; tint=1 makes the sprite take the current
        /// vertex colour, which is how the colour tags built below recolour the icon.
        /// </summary>
        public static readonly string LOCKED = "<sprite name=\"GCU3_Icons_0\" tint=1>";
        public static readonly string CURRENCY_CREDITS = "<sprite name=\"GCU3_Icons_1\" tint=1>";
        public static readonly string STAFF = "<sprite name=\"GCU3_Icons_2\" tint=1>";
        public static readonly string STRUCTURE = "<sprite name=\"GCU3_Icons_3\" tint=1>";
        public static readonly string ELECTRONICS = "<sprite name=\"GCU3_Icons_4\" tint=1>";
        public static readonly string COMPONENTS = "<sprite name=\"GCU3_Icons_5\" tint=1>";
        public static readonly string PROTOTYPE = "<sprite name=\"GCU3_Icons_6\" tint=1>";

        public static readonly string UPGRADE = "<sprite name=\"GCU3_Icons_7\" tint=1>";
        public static readonly string ASSIGN_STAFF = "<sprite name=\"GCU3_Icons_8\" tint=1>";
        public static readonly string WALLET = "<sprite name=\"GCU3_Icons_9\" tint=1>";
        /// <summary>
        /// Uses the same sprite tag as WALLET, so both render identically.
        /// </summary>
        public static readonly string POSSESSED = "<sprite name=\"GCU3_Icons_9\" tint=1>";

        public static bool TryGetTextIconString(UniqueId currencyTypeId, bool hasEnoughCurrency, out string iconString)
        {
            CurrencyTypeDataMapper currencyTypeDataMapper = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataMapper>();
            CurrencyTypeDataSettings currencyTypeDataSettings = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataSettings>();

            // An unknown currency id ends here with an empty string and false, before the mapper
            // is consulted.
            if (!currencyTypeDataSettings.TryGetCurrencyType(currencyTypeId, out CurrencyType currencyType))
            {
                iconString = string.Empty;
                return false;
            }

            StringBuilder builder = new StringBuilder();

            if (currencyTypeDataMapper == null)
            {
                iconString = string.Empty;
                return false;
            }

            // The colour tag is opened before the icon so the icon is drawn in EnoughColor. No
            // closing tag is added, so text the caller appends afterwards stays in the last colour
            // opened.
            builder.Append($"<color=#{ColorUtility.ToHtmlStringRGBA(currencyType.EnoughColor)}>");

            // The id checks below are separate ifs, not else-ifs: if two mapper ids equal the
            // given id, both icons are appended and found is still just true.
            bool found = false;

            if (currencyTypeId == currencyTypeDataMapper.MainCurrencyUid)
            {
                builder.Append(CURRENCY_CREDITS);
                found = true;
            }

            if (currencyTypeId == currencyTypeDataMapper.StructureUid)
            {
                builder.Append(STRUCTURE);
                found = true;
            }

            if (currencyTypeId == currencyTypeDataMapper.ElectronicsUid)
            {
                builder.Append(ELECTRONICS);
                found = true;
            }

            if (currencyTypeId == currencyTypeDataMapper.ComponentsUid)
            {
                builder.Append(COMPONENTS);
                found = true;
            }

            if (currencyTypeId == currencyTypeDataMapper.PrototypeUid)
            {
                builder.Append(PROTOTYPE);
                found = true;
            }

            if (currencyTypeId == currencyTypeDataMapper.EngineerUid)
            {
                builder.Append(STAFF);
                found = true;
            }

            // Appended after the icon, so a NotEnoughColor tag only recolours text that follows,
            // such as an amount the caller writes next; the icon itself keeps EnoughColor.
            builder.Append(GetColoredCurrencyText(currencyType, hasEnoughCurrency));

            // When no mapper id matches, iconString still holds the colour tags and is returned
            // alongside false.
            iconString = builder.ToString();
            return found;
        }

        /// <summary>
        /// Resolves the id first; an unknown currency gives "" whatever hasEnoughCurrency is.
        /// </summary>
        public static string GetColoredCurrencyText(UniqueId currencyTypeId, bool hasEnoughCurrency)
        {
            CurrencyTypeDataSettings currencyTypeDataSettings = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataSettings>();

            if (!currencyTypeDataSettings.TryGetCurrencyType(currencyTypeId, out CurrencyType currencyType))
            {
                return "";
            }

            return GetColoredCurrencyText(currencyType, hasEnoughCurrency);
        }

        private static string GetColoredCurrencyText(CurrencyType currencyType, bool hasEnoughCurrency)
        {
            // For example, hasEnoughCurrency true gives "", while false gives "<color=#" followed
            // by NotEnoughColor as an RRGGBBAA hex string and ">".
            string colorHTML = !hasEnoughCurrency ? $"<color=#{ColorUtility.ToHtmlStringRGBA(currencyType.NotEnoughColor)}>" : "";

            return colorHTML;
        }
    }
}
