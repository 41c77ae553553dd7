using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Drasario.Core.Localization;
using System.Text;


namespace Drasario.Core.Formatting
{
    /// <summary>
    /// Contains utility methods for string formatting such as displaying numbers with colors or a give format.
    /// </summary>
    public static class StringFormattingTools
    {
        //Characters separators.
        private const char MILLISECOND_SEPARATOR = '.';
        /// <summary>
        /// Also used after the seconds, for example 1:05.250.
        /// </summary>
        private const char MINUTE_SECOND_SEPARATOR = ':';

        //Culture of the current language for formatting number with thousand separators.
        private static		CultureInfo	_dotThousandSeparatorCulture = null;

        //StringBuilder to generate strings.
        private static StringBuilder _builder = new StringBuilder();

        /// <summary>
        /// Maps a neutral culture to a specific one used for number formatting when none of that
        /// name is found.
        /// </summary>
        public static readonly Dictionary<string, string> CommonNeutralCulturesOverrides = new Dictionary<string, string>()
        {
            {"en", "en-US" },
            {"fr", "fr-FR" },
            {"es", "es-ES" },
            {"de", "de-DE" }
        };

		/// <summary>
		/// Format int with the thousands separators of the current language.
		/// </summary>
		public static		string	DotThousandSeparator(int value)
		{
			// The culture is resolved once and cached; a later language change does not update it.
			if(_dotThousandSeparatorCulture == null)
				InitDotThousandSeparatorCulture();
			return value.ToString("N",_dotThousandSeparatorCulture);
		}
		
		/// <summary>
		/// Format float with the thousands separators of the current language.
		/// </summary>
		public static		string	DotThousandSeparator(float value)
		{
			if(_dotThousandSeparatorCulture == null)
				InitDotThousandSeparatorCulture();            
			return value.ToString("N",_dotThousandSeparatorCulture);
		}

        public static		int		ConvertToInt(string text)
        {
            try
            {
                // Convert.ToInt32 returns 0 for null, so null gives 0, not -1.
                return Convert.ToInt32(text);
            }
            catch (FormatException)
            {
                Drasario.Common.Logger.LogError("StringFormattingTools", "Input string is not a sequence of digits");
                // -1 also stands for failure, so a real input of -1 cannot be told apart.
                return -1;
            }
            catch (OverflowException)
            {
                Drasario.Common.Logger.LogError("StringFormattingTools", "The number cannot fit in an Int32");
                return -1;
            }
        }

        public static		float	ConvertToFloat(string text)
        {
            try
            {
                // Parsed with the current culture, so the decimal separator depends on the device
                // locale.
                return Convert.ToSingle(text);
            }
            catch (FormatException)
            {
                Drasario.Common.Logger.LogError("StringFormattingTools", "Input string is not a sequence of digits");
                return -1f;
            }
            catch (OverflowException)
            {
                Drasario.Common.Logger.LogError("StringFormattingTools", "The number cannot fit in an Int32");
                return -1f;
            }
        }

        public static		bool	ConvertToBoolean(string text)
        {
            try
            {
                return Convert.ToBoolean(text);
            }
            catch (FormatException)
            {
                Drasario.Common.Logger.LogError("StringFormattingTools", "Input string is not equal to Boolean.TrueString or Boolean.FalseString");
                return false;
            }
        }
		
		/// <summary>
		/// Format TimeSpan to string X:XX.XXX (minute:second.millisecond)
		/// </summary>
		/// <param name="showSign">Boolean to show a '-' minus sign if the TimeSpan is negative or a '+' sign if it's not</param>
		/// <param name="showMilliseconds">Boolean to show milliseconds or to hide them</param>
		/// <param name="showMinuteIfNone">This only applies if time.Minutes == 0, it's false, it shows this format X.XXX</param>
        /// <param name="showUnit">Boolean to append the localized unit of the displayed time</param>
		public static		string	FormatTime(TimeSpan time, bool showSign = false, bool showMilliseconds = true, bool showMinuteIfNone = true, bool showUnit = false)
		{
            // The shared builder makes this method unsafe to call from more than one thread at
            // once.
            _builder.Length = 0;

            if (showSign)
			{
				// Zero counts as positive and gets '+'.
				if(time.TotalSeconds < 0)
                {
                    _builder.Append('-');
                }
				else
                {
                    _builder.Append('+');
                }
			}

			// Minutes are the minutes part, not the total: 1h 0m 5s takes this branch and shows
			// only 05.
			if(!showMinuteIfNone && time.Minutes==0)
			{
				// Absolute parts are used because the sign is written separately; with showSign
				// off a negative time shows no sign.
				_builder.Append(Mathf.Abs(time.Seconds).ToString("D2"));

				if(showMilliseconds)
				{
                    _builder.Append(MILLISECOND_SEPARATOR);
                    _builder.Append(Mathf.Abs(time.Milliseconds).ToString("D3"));
				}
                if (showUnit)
                    _builder.Append(LanguageManager.Instance.Units.Second.Text);
            }
			else
			{
                _builder.Append(Mathf.Abs(time.Minutes).ToString("D2"));
                _builder.Append(MINUTE_SECOND_SEPARATOR);
                _builder.Append(Mathf.Abs(time.Seconds).ToString("D2"));

                if (showMilliseconds)
				{
                    _builder.Append(MILLISECOND_SEPARATOR);
                    _builder.Append(Mathf.Abs(time.Milliseconds).ToString("D3"));
				}

                if (showUnit)
                    _builder.Append(LanguageManager.Instance.Units.Minute.Text);
            }

			return _builder.ToString();
		}

		/// <summary>
		/// Splits the Pascal case string into a space readable string for the localization.
		/// </summary>
		public static string SplitPascalCase(string input)
		{
			// Inserts a space before each capital after another character: "MaxSpeed" gives "Max
			// Speed". Matches do not overlap, so in "ABCD" only every other capital is split,
			// giving "A BC D".
			return Regex.Replace(input, ".[A-Z]", m => m.ToString()[0] + " " + m.ToString()[1]);
		}

		/// <summary>
		/// Remove namespace value and keep only the last value of the string
		/// </summary>
		public static string RemoveNameSpace(string completeName) 
		{
			// "A.B.Type" gives "Type"; a name ending with '.' gives an empty string.
			string[] splits = completeName.Split('.');
			int size = splits.Length;
			if (size <= 1)
				return completeName;
			return splits[size - 1];
		}

		////////////////////////////////////////////////////////////
		// Number representation

		private		static void	InitDotThousandSeparatorCulture()
		{
			CultureInfo culture = LanguageManager.GetCurrentCulture();
			if(culture != null)
			{
				CultureInfo[] allCultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);

				CultureInfo foundCulture= null;
				foreach(CultureInfo tempCulture in allCultures)
				{
					// Prefers a specific culture of the same name, compared ignoring case and
					// surrounding spaces.
					if(tempCulture.Name.ToLower().Trim() == culture.Name.ToLower().Trim())
					{
						foundCulture = tempCulture;
						break;
					}
				}

				if(foundCulture == null)
				{
					if(CommonNeutralCulturesOverrides.ContainsKey(culture.Name))
                    {
						_dotThousandSeparatorCulture = new CultureInfo(CommonNeutralCulturesOverrides[culture.Name], false);
					}
					else
                    {
						foreach (CultureInfo tempCulture in allCultures)
						{
							// Falls back to the first specific culture whose parent is the current
							// neutral culture.
							if (tempCulture.Parent.Name == culture.Name)
							{
								foundCulture = tempCulture;
								break;
							}
						}

						if (foundCulture != null)
						{
							_dotThousandSeparatorCulture = foundCulture.Clone() as CultureInfo;
						}
					}
				}
				else
				{
					_dotThousandSeparatorCulture = foundCulture.Clone() as CultureInfo;
				}
			}
					
			// When no language culture is set or found, the device culture is used.
			if(_dotThousandSeparatorCulture == null)
			{
				_dotThousandSeparatorCulture = CultureInfo.CurrentCulture.Clone() as CultureInfo;
			}
			
            // No decimals are shown, so floats are rounded: 1234.6 becomes "1,235" in en-US.
            _dotThousandSeparatorCulture.NumberFormat.NumberDecimalDigits = 0;
		}
		
    }
}
