using System;
using System.Text;

namespace Drasario.Common
{
    public static class StringExtensions
	{
		public static bool IsNullOrWhiteSpace(this string value)
		{
			// An empty string has no characters, so it also returns true.
			if (value == null)
			{
				return true;
			}

			for (int i = 0; i < value.Length; i++)
			{
				if (!char.IsWhiteSpace(value[i]))
				{
					return false;
				}
			}

			return true;
		}

        /// <summary>
        /// Removes all non alphanumeric characters from the string
        /// and replaces them with a character given in the parameters,
        /// or none at all.
        /// </summary>
        /// <returns>New string</returns>
        public static string RemoveSpecialCharacters(this string str, string replacement = "")
		{
			var builder = new StringBuilder();
			var length = str.Length;
			for (int i = 0; i < length; ++i)
			{
				char c = str[i];

				// Only ASCII letters and digits plus '.', '-' and '_' are kept; accented and other
				// non-ASCII letters count as special.
				bool isNumeric       = c >= '0' && c <= '9';
				bool isAlphaBig      = c >= 'A' && c <= 'Z';
				bool isAlphaSmall    = c >= 'a' && c <= 'z';
				bool isAllowedSymbol = (c == '.' || c == '-' || c=='_');

				if (isNumeric || isAlphaBig || isAlphaSmall || isAllowedSymbol)
				{
					builder.Append(c);
				}
				else if (replacement.Length > 0)
				{
					builder.Append(replacement);
				}
			}
			return builder.ToString();
		}

        /// <summary>
        /// Removes all quote characters from the string
        /// and replaces them with a character given in the parameters,
        /// or none at all.
        /// </summary>
        /// <returns>New string</returns>
        public static string RemoveQuotes(this string str, string replacement = "'")
        {
            var builder = new StringBuilder();
            var length = str.Length;
            for (int i = 0; i < length; ++i)
            {
                char c = str[i];

                // Only double quotes are replaced; by default each becomes a single quote.
                bool isQuote = c == '"';

                if (!isQuote)
                {
                    builder.Append(c);
                }
                else if (replacement.Length > 0)
                {
                    builder.Append(replacement);
                }
            }
            return builder.ToString();
        }

        public static bool ContainsSpecialCharacters(this string str)
		{
			// Returns false for an empty string; the allowed set is the same as in
			// RemoveSpecialCharacters.
			var length = str.Length;

			for (int i = 0; i < length; ++i)
			{
				char c = str[i];

				bool isNumeric       = c >= '0' && c <= '9';
				bool isAlphaBig      = c >= 'A' && c <= 'Z';
				bool isAlphaSmall    = c >= 'a' && c <= 'z';
				bool isAllowedSymbol = (c == '.' || c == '-' || c=='_');

				if (!isNumeric && !isAlphaBig && !isAlphaSmall && !isAllowedSymbol)
				{
					return true;
				}
			}
			return false;
		}

        /// <summary>
        /// http://stackoverflow.com/a/14087738/1352437
        /// </summary>
        /// <returns>The Escaped Unicode Encoded JavaScript string output.</returns>
        public static string Escape(this string str)
		{
			StringBuilder sb = new StringBuilder();

			int length = str.Length;
			for (int i = 0; i < length; i++)
			{
				char character = str[i];
				switch (character)
				{
					case '\"':
						sb.Append("\\\"");
						break;
					case '\\':
						sb.Append("\\\\");
						break;
					case '\b':
						sb.Append("\\b");
						break;
					case '\f':
						sb.Append("\\f");
						break;
					case '\n':
						sb.Append("\\n");
						break;
					case '\r':
						sb.Append("\\r");
						break;
					case '\t':
						sb.Append("\\t");
						break;
					default:
						int i2 = Convert.ToInt32(character);
						const int MaxASCIIIndex = 126;
						const int LowerAsciiIndex = 32;
						if (i2 >= LowerAsciiIndex && i2 <= MaxASCIIIndex)
						{
							sb.Append(character);
						}
						else
						{
							sb.Append("\\u");
							sb.Append(i2.ToString("x4"));
						}
						break;
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Splits a string into two from the first occurrence of a certain separator
		/// </summary>
		/// <returns>The sections before and after the separator.</returns>
		/// <param name="str">String to split.</param>
		/// <param name="separator">Separator.</param>
		public static string[] SplitInTwo(this string str, string separator)
		{
			// Uses the current culture's comparison. Without a match, a one-element array holding
			// the whole string is returned, so callers must check Length.
			var indexOfSeparator = str.IndexOf(separator);
			if (indexOfSeparator != -1)
			{
				var sections = new string[2];
				sections[0] = str.Substring(0, indexOfSeparator);
				sections[1] = str.Remove(0, sections[0].Length);
				// Removes the separator only; later occurrences stay in the second section.
				// Example: "a=b=c" with "=" gives "a" and "b=c".
				sections[1] = sections[1].Remove(0, separator.Length);

				return sections;
			}

			return new string[] { str };
		}

        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            return source.IndexOf(value, comparisonType) >= 0;
        }
    }
}
