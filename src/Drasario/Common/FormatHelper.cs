/*
 * Turns game-currency amounts, real-money prices, points, durations and percentages into display
 * strings, mostly rich text for UI labels. The FormatPrice overloads load their input into one
 * shared consumables dictionary (the dictionary overload passes its argument straight through),
 * InternalFormatPrice walks it, AppendCurrency writes each non-zero entry with a separator between
 * entries, and FormatFreeIfEmpty puts a localized "free" text or "-" in place of an empty result.
 * Every string-building method reuses the single static _formatBuilder, and the price overloads
 * also reuse _formatterConsumables. So each call clears them first and must finish before another
 * call starts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Drasario.Common.Tools;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Formatting;
using Drasario.Core.Graphics;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Store;
using UnityEngine;
using Drasario.UI;

namespace Drasario.Common
{
    /// <summary>
    /// Helper to format values if needed.
    /// </summary>
    public static class FormatHelper
    {
	    /// <summary>
	    /// Chooses how AppendCurrency writes each entry; only Default and LitteralCurrency include
	    /// the amount, and LitteralCurrency writes the enum name rather than the icon.
	    /// </summary>
	    public enum ConsumablesFormatting
	    {
		    /// <summary>
		    /// Currency Symbol + non-breaking space + Value
		    /// </summary>
		    Default,
		    /// <summary>
		    /// Currency Symbol only
		    /// </summary>
		    OnlySymbol,
		    /// <summary>
		    /// Value + non-breaking space + Currency Name
		    /// </summary>
		    LitteralCurrency
	    }
		
	    /// <summary>
	    /// Text placed between two written currency entries; FormattedSeparator maps each value to
	    /// its string, either nothing, one of two rich-text space tags or a newline.
	    /// </summary>
	    public enum ConsumablesSeparator
	    {
		    None,
		    MinSpace,
		    LargeSpace,
		    /// <summary>
		    /// A plain newline, so each currency after the first starts on its own line.
		    /// </summary>
		    LineBreak
	    }
		
	    /// <summary>
        /// Text icons supposed to be the closest visually to game currency icons.
        /// </summary>
        private static readonly Dictionary<Purchase.Consumable, string> TextIconByCurrency = new Dictionary<Purchase.Consumable, string>()
        {
	        {Purchase.Consumable.Dollar, TextIcon.CURRENCY_DOLLAR},
	        {Purchase.Consumable.Gold, TextIcon.GOLD},
	        {Purchase.Consumable.Ticket, TextIcon.F1_TICKETS},
	        {Purchase.Consumable.Rewind, TextIcon.REWIND},
	        {Purchase.Consumable.XP, TextIcon.XP_CURRENCY},
	        {Purchase.Consumable.Star, TextIcon.STAR},
	        {Purchase.Consumable.LeaguePoint, TextIcon.LEAGUE_POINTS},
	        {Purchase.Consumable.EventPoint, TextIcon.EVENT_POINTS},
	        {Purchase.Consumable.LegendPoint, TextIcon.LEGEND_POINTS}
        };
		
        /// <summary>
        /// Holds every ConsumablesSeparator value, so the direct indexer in AppendCurrency finds
        /// each defined one; a value cast from an undefined integer would throw
        /// KeyNotFoundException there, while GetFormattedSeparator returns an empty string instead.
        /// </summary>
        private static readonly Dictionary<ConsumablesSeparator, string> FormattedSeparator = new Dictionary<ConsumablesSeparator, string>()
        {
	        {ConsumablesSeparator.None, "" },
	        {ConsumablesSeparator.MinSpace, "<space=1e>" },
	        {ConsumablesSeparator.LargeSpace, "<space=3e>" },
	        {ConsumablesSeparator.LineBreak, "\n" }
        };

        /// <summary>
        /// Localization key that FormatFreeIfEmpty looks up when a price produced no text at all.
        /// </summary>
        public static readonly string FreePriceLocalizedKey = "COMMON_FREE";

        /// <summary>
        /// Returns an empty string for a currency missing from TextIconByCurrency, whereas
        /// AppendCurrency falls back to the enum name in that case.
        /// </summary>
        public static string GetConsumableIcon(Purchase.Consumable currency)
        {
	        if (TextIconByCurrency.ContainsKey(currency))
	        {
		        return TextIconByCurrency[currency];
	        }
	        return string.Empty;
        }
        
        /// <summary>
        /// Text icons supposed to be the closest visually to game currency icons. Key are Currency ISO codes (USD, EUR, etc.)
        /// </summary>
        public static readonly Dictionary<string, string> TextIconByRealCurrency = new Dictionary<string, string>()
        {
            {"AED", "Dhs"},
            {"ALL", "Lek"},
            {"AMD", TextIcon.CURRENCY_DRAM},
            {"AOA", "Kz"},
            {"ARS", TextIcon.CURRENCY_DOLLAR},
            {"AUD", TextIcon.CURRENCY_DOLLAR},
            {"AWG", "Afl."},
            {"AZN", TextIcon.CURRENCY_NEW_MANAT},
            {"BAM", "KM"},
            {"BBD", TextIcon.CURRENCY_DOLLAR},
            {"BDT", TextIcon.CURRENCY_TAKA},
            {"BGN", TextIcon.CURRENCY_LEV},
            {"BHD", "BD"},
            {"BMD", TextIcon.CURRENCY_DOLLAR},
            {"BND", "B" + TextIcon.CURRENCY_DOLLAR},
            {"BOB", TextIcon.CURRENCY_DOLLAR + "b"},
            {"BRL", "R" + TextIcon.CURRENCY_DOLLAR},
            {"BSD", TextIcon.CURRENCY_DOLLAR},
            {"BTN", "Nu."},
            {"BWP", "P"},
            {"BYR", "Br"},
            {"BZD", "BZ" + TextIcon.CURRENCY_DOLLAR},
            {"CAD", TextIcon.CURRENCY_DOLLAR},
            {"CHF", TextIcon.CURRENCY_FRANC},
            {"CLP", TextIcon.CURRENCY_DOLLAR},
            {"CNY", TextIcon.CURRENCY_YUAN},
            {"COP", TextIcon.CURRENCY_DOLLAR},
            {"CRC", TextIcon.CURRENCY_COLON},
            {"CUP", TextIcon.CURRENCY_DOLLAR},
            {"CVE", TextIcon.CURRENCY_ESCUDO},
            {"CZK", "Kč"},
            {"DKK", "kr"},
            {"DOP", "RD" + TextIcon.CURRENCY_DOLLAR},
            {"DZD", "DA"},
            {"EGP", TextIcon.CURRENCY_POUND},
            {"EUR", TextIcon.CURRENCY_EURO},
            {"FJD", TextIcon.CURRENCY_DOLLAR},
            {"GBP", TextIcon.CURRENCY_POUND},
            {"GHS", "GH¢"},
            {"GMD", "D"},
            {"GYD", TextIcon.CURRENCY_DOLLAR},
            {"HKD", TextIcon.CURRENCY_DOLLAR},
            {"HNL", "L"},
            {"HRK", "kn"},
            {"HTG", "G"},
            {"HUF", "Ft"},
            {"IDR", "Rp"},
            {"ILS", TextIcon.CURRENCY_NEW_SHEKEL},
            {"INR", TextIcon.CURRENCY_INDIAN_RUPEE},
            {"IRR", "IR"},
            {"ISK", "kr"},
            {"JMD", "J" + TextIcon.CURRENCY_DOLLAR},
            {"JOD", "JD"},
            {"JPY", TextIcon.CURRENCY_YEN},
            {"KES", "KSh"},
            {"KGS", TextIcon.CURRENCY_LEV},
            {"KHR", TextIcon.CURRENCY_RIEL},
            {"KRW", TextIcon.CURRENCY_WON},
            {"KWD", "K.D."},
            {"KYD", TextIcon.CURRENCY_DOLLAR},
            {"KZT", TextIcon.CURRENCY_TENGE},
            {"LAK", TextIcon.CURRENCY_KIP},
            {"LBP", TextIcon.CURRENCY_POUND},
            {"LKR", TextIcon.CURRENCY_SRI_LANKA_RUPEE},
            {"LRD", TextIcon.CURRENCY_DOLLAR},
            {"MAD", "MD"},
            {"MDL", "L"},
            {"MGA", "Ar"},
            {"MKD", TextIcon.CURRENCY_DENAR},
            {"MMK", "K"},
            {"MNT", TextIcon.CURRENCY_TUGRIK},
            {"MOP", "MOP" + TextIcon.CURRENCY_DOLLAR},
            {"MRO", "UM"},
            {"MUR", "Rs"},
            {"MWK", "MK"},
            {"MXN", TextIcon.CURRENCY_DOLLAR},
            {"MYR", "RM"},
            {"MZN", "MT"},
            {"NAD", TextIcon.CURRENCY_DOLLAR},
            {"NGN", TextIcon.CURRENCY_NAIRA},
            {"NIO", "C" + TextIcon.CURRENCY_DOLLAR},
            {"NOK", "kr"},
            {"NPR", TextIcon.CURRENCY_NEPALESE_RUPEE},
            {"NZD", TextIcon.CURRENCY_DOLLAR},
            {"OMR", "OR"},
            {"PAB", "B/."},
            {"PEN", "S/."},
            {"PGK", "K"},
            {"PHP", TextIcon.CURRENCY_PESO},
            {"PKR", TextIcon.CURRENCY_PAKISTAN_RUPEE},
            {"PLN", "zł"},
            {"PYG", TextIcon.CURRENCY_GUARANI},
            {"QAR", "QR"},
            {"RON", "L"},
            {"RSD", TextIcon.CURRENCY_SERBIAN_DENAR},
            {"RUB", TextIcon.CURRENCY_RUBLE},
            {"RWF", "FRw"},
            {"SAR", "SR"},
            {"SBD", TextIcon.CURRENCY_DOLLAR},
            {"SCR", "SR"},
            {"SEK", "kr"},
            {"SGD", TextIcon.CURRENCY_DOLLAR},
            {"SLL", "Le"},
            {"SRD", TextIcon.CURRENCY_DOLLAR},
            {"STD", "Db"},
            {"SVC", TextIcon.CURRENCY_DOLLAR},
            {"SZL", "E"},
            {"THB", TextIcon.CURRENCY_BAHT},
            {"TJS", "BM"},
            {"TMT", "T"},
            {"TND", "DT"},
            {"TRY", TextIcon.CURRENCY_LIRA},
            {"TTD", "TT" + TextIcon.CURRENCY_DOLLAR},
            {"TWD", "NT" + TextIcon.CURRENCY_DOLLAR},
            {"TZS", "TSh"},
            {"UAH", TextIcon.CURRENCY_HRYVNIA},
            {"UGX", "USh"},
            {"USD", TextIcon.CURRENCY_DOLLAR},
            {"UYU", TextIcon.CURRENCY_DOLLAR + "U"},
            {"UZS", TextIcon.CURRENCY_LEV},
            {"VEF", "Bs"},
            {"VND", TextIcon.CURRENCY_DONG},
            {"XAF", TextIcon.CURRENCY_FRANC + "CFA"},
            {"XCD", TextIcon.CURRENCY_DOLLAR},
            {"XOF", TextIcon.CURRENCY_FRANC + "CFA"},
            {"YER", "YR"},
            {"ZAR", "R"},
            {"ZMW", "ZK"},
        };
        
        /// <summary>
        /// Reciprocal factors: 1500 m * 0.001 gives 1.5 km, and 1.5 km * 1000 gives back 1500 m.
        /// </summary>
        public const float MeterToKiloMeter = 0.001f;
        public const float KiloMeterToMeter = 1000f;
        public const float MileToYard = 1760f;
        
        public const string SECOND_UNIT = "s";
        public const string KILOGRAM_UNIT = "kg";
        

        #region PRIVATE_METHODS
        
        /// <summary>
        /// Single shared buffer for every formatting method here; each method empties it by setting
        /// Length to 0 before writing, and the returned string is a separate copy.
        /// </summary>
        private static StringBuilder _formatBuilder = new StringBuilder();
        /// <summary>
        /// Shared scratch collection that the FormatPrice overloads clear and refill before handing
        /// it to InternalFormatPrice as the price dictionary.
        /// </summary>
        private static Purchase.ConsumablesDictionary _formatterConsumables = new Purchase.ConsumablesDictionary();
        
        public static string GetFormattedSeparator(ConsumablesSeparator separator)
        {
	        if (FormattedSeparator.ContainsKey(separator))
	        {
		        return FormattedSeparator[separator];
	        }
	        return string.Empty;
        }
        
	    /// <summary>
	    /// Single-currency price, so no separator is ever needed. For example (Gold, 1499.6) yields
	    /// the gold icon, a non-breaking space, then 1500 as formatted by DotThousandSeparator; a
	    /// price of 0 writes nothing and so becomes the free text when setFreeTextifEmpty is true.
	    /// </summary>
	    public static string FormatPrice(Purchase.Consumable currency, float price, bool setFreeTextifEmpty = true)
	    {
            _formatterConsumables.Clear();
            _formatterConsumables.BankConsumables(currency, price);
            return InternalFormatPrice(_formatterConsumables, ConsumablesSeparator.None, ConsumablesFormatting.Default, setFreeTextifEmpty);
        }
	    
	    /// <summary>
	    /// Fills the shared dictionary from the store item through BankConsumables, then formats
	    /// all its currencies in one string.
	    /// </summary>
	    public static string FormatPrice(IGTSStoreItem storeItem, ConsumablesSeparator separator = ConsumablesSeparator.LargeSpace, 
		    ConsumablesFormatting formatting = ConsumablesFormatting.Default, bool setFreeTextifEmpty = true)
	    {
            _formatterConsumables.Clear();
            _formatterConsumables.BankConsumables(storeItem);
            return InternalFormatPrice(_formatterConsumables, separator, formatting, setFreeTextifEmpty);
        }
	    
	    /// <summary>
	    /// Same flow as the store-item overload, with the amounts gathered from the reward list by
	    /// BankConsumables.
	    /// </summary>
	    public static string FormatPrice(IList<Reward> rewardList, ConsumablesSeparator separator = ConsumablesSeparator.LargeSpace, 
		    ConsumablesFormatting formatting = ConsumablesFormatting.Default, bool setFreeTextifEmpty = true)
	    {
            _formatterConsumables.Clear();
            _formatterConsumables.BankConsumables(rewardList);
            return InternalFormatPrice(_formatterConsumables, separator, formatting, setFreeTextifEmpty);
        }
	    
	    /// <summary>
	    /// Reads the caller's dictionary directly rather than the shared one, and the code here
	    /// does not modify it.
	    /// </summary>
	    public static string FormatPrice(Dictionary<Purchase.Consumable, float> prices, ConsumablesSeparator separator = ConsumablesSeparator.LargeSpace, 
		    ConsumablesFormatting formatting = ConsumablesFormatting.Default, bool setFreeTextifEmpty = true)
	    {
            return InternalFormatPrice(prices, separator, formatting, setFreeTextifEmpty);
        }

        /// <summary>
        /// Real-money price: the amount is written with the "N" format of the current culture, then
        /// the symbol is appended after it. For example 4.99m with "EUR" gives the number with two
        /// decimals followed by the EUR icon; an unknown code gives the number with no symbol. A
        /// zero amount writes nothing, so the result is the free text or an empty string.
        /// </summary>
        public static string FormatISOPrice(decimal amount, string currencyISOCode, bool setFreeTextifEmpty = true)
        {
	        string currencySymbol = currencyISOCode;
	        
	        _formatBuilder.Length = 0;
	        if (amount != 0.0m)
	        {
		        currencySymbol = GetRealCurrencyIcon(currencyISOCode);
	            _formatBuilder.AppendFormat("{0}{1}", amount.ToString("N"), currencySymbol);
	        }
	        
	        if (setFreeTextifEmpty)
	        {
		        FormatFreeIfEmpty(ref _formatBuilder);
	        }			
	        
	        return _formatBuilder.ToString();	
        }

        /// <summary>
        /// Unknown codes give an empty string; a null code makes ContainsKey throw
        /// ArgumentNullException.
        /// </summary>
        public static string GetRealCurrencyIcon(string currencyISOCode)
        {
	        if (TextIconByRealCurrency.ContainsKey(currencyISOCode))
	        {
		        return TextIconByRealCurrency[currencyISOCode];
	        }
	        return string.Empty;
        }
        
		    
	    /// <summary>
	    /// Entries come out in the dictionary's enumeration order, so the order of currencies in
	    /// the text follows the order they were added.
	    /// </summary>
	    private static string InternalFormatPrice(Dictionary<Purchase.Consumable, float> prices, ConsumablesSeparator separator = ConsumablesSeparator.LargeSpace, 
		    ConsumablesFormatting formatting = ConsumablesFormatting.Default, bool setFreeTextifEmpty = true)
	    {
		    _formatBuilder.Length = 0;
		    foreach (KeyValuePair<Purchase.Consumable, float> currency in prices)
		    {
			    AppendCurrency(ref _formatBuilder, currency.Key, currency.Value, separator, formatting);
		    }

		    if (setFreeTextifEmpty)
		    {
			    FormatFreeIfEmpty(ref _formatBuilder);
		    }			
		    
		    return _formatBuilder.ToString();			
	    }
	    
	    /// <summary>
	    /// Only acts on an empty buffer. The "-" fallback covers the case where no DatabaseManager
	    /// instance exists yet, so no localization catalog can be asked for the free text.
	    /// </summary>
	    private static void FormatFreeIfEmpty(ref StringBuilder priceText)
	    {
		    if (priceText.Length == 0)
		    {
			    if (DatabaseManager.HasInstance)
			    {
				    LocalizationCatalog localisation = DatabaseManager.Instance.GetCatalog<LocalizationCatalog>();
				    priceText.Append(localisation.GetString(FreePriceLocalizedKey));
			    }
			    else
			    {
				    priceText.Append("-");
			    }
		    }
	    }
		
		/// <summary>
		/// A zero amount is skipped whole, separator included, and the separator only goes before
		/// the second and later written entries because it checks whether the buffer already holds
		/// text. For example {Gold: 1200, Dollar: 0, Ticket: 3} with LargeSpace writes the gold
		/// entry, one large space, then the ticket entry. The check is exact, so 0.3 is still
		/// written and shows as 0 after rounding.
		/// </summary>
		private static void AppendCurrency(ref StringBuilder formatted, Purchase.Consumable currency, float amount, ConsumablesSeparator separator, ConsumablesFormatting formatting)
		{			
			if (amount == 0)
			{
				return;
			}
			
			if (formatted.Length != 0)
			{
				formatted.Append(FormattedSeparator[separator]);
			}
			
			string symbol;
			if (TextIconByCurrency.ContainsKey(currency))
			{
				symbol = TextIconByCurrency[currency];
			}
			else
			{
				// Currencies without a text icon show their enum name as the symbol.
				symbol = currency.ToString();
			}
		    
		    switch(formatting)
		    {
				case ConsumablesFormatting.Default:
					// The amount is rounded to the nearest integer before DotThousandSeparator
					// formats it, so fractions never reach the text.
					formatted.AppendFormat("{0}\u00A0{1}", symbol, 
						StringFormattingTools.DotThousandSeparator(Mathf.RoundToInt(amount)));
					break;
				case ConsumablesFormatting.OnlySymbol:
					formatted.Append(symbol);
					break;
				case ConsumablesFormatting.LitteralCurrency:
					formatted.AppendFormat("{0}\u00A0{1}", StringFormattingTools.DotThousandSeparator(Mathf.RoundToInt(amount)), currency);
					break;
				default:
					// An undefined formatting value throws here, possibly after a separator was
					// already appended to the shared buffer.
					throw new ArgumentOutOfRangeException();
		    }
        }

        #endregion

        #region PUBLIC_METHODS

        /// <summary>
        /// The double is cast to float before rounding, so very large point totals lose precision
        /// first.
        /// </summary>
        public static float FormatLeaguePoints(double points)
        {
            return Mathf.Round((float)points);
        }

        /// <summary>
        /// Math.Round on a double rounds halves to the even neighbour, so 2.5 gives "2" and 3.5
        /// gives "4".
        /// </summary>
        public static string FormatLeaguePointsToString(double points)
        {
            return ((int) Math.Round(points)).ToString();
        }

        public static float FormatEventPoints(float points)
        {
            return Mathf.Round(points);
        }

        /// <summary>
        /// The icon goes after the value with a plain space; the value is printed with the current
        /// culture's float formatting.
        /// </summary>
        public static string FormatEventPointsToString(float points, bool addIcon)
        {
            float value = FormatEventPoints(points);
            if (addIcon)
            {
                return value.ToString() + " " + GetConsumableIcon(Purchase.Consumable.EventPoint);
            }
            else
            {
                return value.ToString();
            }
        }

        #endregion

        /// <summary>
        /// The third group is hundredths of a second. For 75.456: min = 1, sec = 15, csec = (15.456
        /// * 100) % 100 = 45, giving "01:15:45". Minutes above 99 print with more digits.
        /// </summary>
        public static string FormatTimeMMSSMSMS(float durationInSeconds)
        {
            int min = (int)(durationInSeconds / 60f);
            int sec = (int)(durationInSeconds % 60f);
            int csec = (int)(((durationInSeconds % 60f) * 100f) % 100f);

            return string.Format("{0:00}:{1:00}:{2:00}", min, sec, csec);
        }

        /// <summary>
        /// Shows the value as an offset from 100%: 120 gives "+20%", 85 gives "-15%", and exactly
        /// 100 gives "+0%". 99.6 gives "-0%" because the absolute offset 0.4 rounds to 0.
        /// </summary>
        public static string FormatPercentageToRelativePercentage(float percentage)
        {
			_formatBuilder.Length = 0;
			
			float relativePercentage = percentage - 100; // to display it 'relatively to 100%' that is the standard calculus container
			// The returned string is ignored; this relies on FormatPercentage leaving its text in
			// _formatBuilder so the sign can be inserted in front of it.
			FormatPercentage(Mathf.Abs(relativePercentage), null);

			if(relativePercentage >= 0)
			{
				_formatBuilder.Insert(0, '+');
			}
			else
			{
				_formatBuilder.Insert(0, '-');
			}
			
			return _formatBuilder.ToString();
		}

		/// <summary>
		/// The "0" format rounds the float to a whole number using the current culture.
		/// </summary>
		public static string FormatPercentage(float val, IFormatter percentFormatter = null) => FormatPercentage(val.ToString("0"), percentFormatter);
		public static string FormatPercentage(int val, IFormatter percentFormatter = null) => FormatPercentage(val.ToString(), percentFormatter);
		
	    /// <summary>
	    /// When a formatter is given, whatever it returns for '%' replaces the plain percent sign.
	    /// </summary>
	    public static string FormatPercentage(string val, IFormatter percentFormatter = null)
	    {
            _formatBuilder.Length = 0;
			_formatBuilder.Append(val);
			
			if(percentFormatter != null)
			{
            _formatBuilder.Append(percentFormatter.Format('%'));
			}
			else
			{
                _formatBuilder.Append('%');
			}

			return _formatBuilder.ToString();
        }
    }
}
