/*
 * Formats a percentage so that the percent sign and minus sign are placed the way the current
 * culture's NumberFormat says. The static FormatPercentage helpers split a number into a sign flag
 * and the text of its absolute value, then call Format. Format clears a reusable StringBuilder and
 * passes it to the positive or negative layout class, which read PercentPositivePattern or
 * PercentNegativePattern and append the value and symbol in that order. When ignoreSpaces is set,
 * the spaces those patterns include are dropped. An instance owns its builder until Dispose
 * releases it.
 */
namespace Drasario.Core.Localization
{
    using System;
    using System.Globalization;
    using System.Text;

    public class LocalizedPercentageFormatter : IDisposable
    {
        private bool _ignoreSpaces;
        private StringBuilder _builder;

        public LocalizedPercentageFormatter(bool ignoreSpaces = false)
        {
            _ignoreSpaces = ignoreSpaces;
            _builder = new StringBuilder();
        }

        /// <summary>
        /// The int is already a percentage, not a fraction: 25 becomes "25" plus the symbol.
        /// Math.Abs throws OverflowException for int.MinValue.
        /// </summary>
        public static string FormatPercentage(int value, bool ignoreSpaces, string percentageSymbol = "%")
        {
            using (var formatter = new LocalizedPercentageFormatter(ignoreSpaces))
            {
                // Zero counts as positive, so 0 always takes the positive layout.
                bool isPositive = value >= 0;
                string valueText = Math.Abs(value).ToString();
                return formatter.Format(valueText, isPositive, percentageSymbol);
            }
        }

        public static string FormatPercentage(float value, int decimalsCount, bool ignoreSpaces, string percentageSymbol = "%")
        {
            using (var formatter = new LocalizedPercentageFormatter(ignoreSpaces))
            {
                bool isPositive = value >= 0f;
                // The float is a fraction scaled by 100 and formatted with the current culture's N
                // format. For example, 0.256 with 1 decimal gives "25.6", and -0.05 with 1 decimal
                // gives "5.0" with isPositive false.
                string valueText = Math.Abs(value * 100f).ToString(string.Format("N{0}", decimalsCount));
                return formatter.Format(valueText, isPositive, percentageSymbol);
            }
        }

        /// <summary>
        /// Drops the builder so an instance used in a using block holds no buffer afterwards;
        /// Format needs the builder, so it is meant to be called before disposal.
        /// </summary>
        public void Dispose()
        {
            if (_builder != null)
            {
                _builder.Clear();
                _builder = null;
            }
        }

        /// <summary>
        /// The value is expected unsigned; the sign comes only from isPositive and is placed by the
        /// negative layout.
        /// </summary>
        public string Format(string value, bool isPositive, string percentageSymbol)
        {
            // Reset output
            _builder.Clear();

            if (isPositive)
            {
                // The builder is passed by ref, but both layout classes only append to it, so
                // _builder still refers to the same instance afterwards.
                PositiveLocalizedPercentageFormatter.Format(ref _builder, value, percentageSymbol, _ignoreSpaces);
            }
            else
            {
                NegativeLocalizedPercentageFormatter.Format(ref _builder, value, percentageSymbol, _ignoreSpaces);
            }

            return _builder.ToString();
        }
    }

    /// <summary>
    /// Maps each of the twelve PercentNegativePattern values, 0 to 11, to a composite format in
    /// which {0} is the value and {1} is the symbol.
    /// </summary>
    internal static class NegativeLocalizedPercentageFormatter
    {
        private const int MINUS_VALUE_SPACE_PERCENT = 0;
        private const int MINUS_VALUE_PERCENT = 1;
        private const int MINUS_PERCENT_VALUE = 2;
        private const int PERCENT_MINUS_VALUE = 3;
        private const int PERCENT_VALUE_MINUS = 4;
        private const int VALUE_MINUS_PERCENT = 5;
        private const int VALUE_PERCENT_MINUS = 6;
        private const int MINUS_PERCENT_SPACE_VALUE = 7;
        private const int VALUE_SPACE_PERCENT_MINUS = 8;
        private const int PERCENT_SPACE_VALUE_MINUS = 9;
        private const int PERCENT_SPACE_MINUS_VALUE = 10;
        private const int VALUE_MINUS_SPACE_PERCENT = 11;
        private const string MINUS_VALUE_SPACE_PERCENT_FORMAT = "-{0} {1}";
        private const string MINUS_VALUE_PERCENT_FORMAT = "-{0}{1}";
        private const string MINUS_PERCENT_VALUE_FORMAT = "-{1}{0}";
        private const string PERCENT_MINUS_VALUE_FORMAT = "{1}-{0}";
        private const string PERCENT_VALUE_MINUS_FORMAT = "{1}{0}-";
        private const string VALUE_MINUS_PERCENT_FORMAT = "{0}-{1}";
        private const string VALUE_PERCENT_MINUS_FORMAT = "{0}{1}-";
        private const string MINUS_PERCENT_SPACE_VALUE_FORMAT = "-{1} {0}";
        private const string VALUE_SPACE_PERCENT_MINUS_FORMAT = "{0} {1}-";
        private const string PERCENT_SPACE_VALUE_MINUS_FORMAT = "{1} {0}-";
        private const string PERCENT_SPACE_MINUS_VALUE_FORMAT = "{1} -{0}";
        private const string VALUE_MINUS_SPACE_PERCENT_FORMAT = "{0}- {1}";

        public static void Format(ref StringBuilder builder, string value, string percentageSymbol, bool ignoreSpaces)
        {
            // According to https://msdn.microsoft.com/en-gb/library/system.globalization.numberformatinfo.percentnegativepattern(v=vs.110).aspx
            int nPos = CultureInfo.CurrentCulture.NumberFormat.PercentNegativePattern;
            string format = string.Empty;
            // Only the patterns that contain a space have an ignoreSpaces variant. For example,
            // pattern 0 with value "25" gives "-25 %", or "-25%" when spaces are ignored. A
            // pattern outside 0 to 11 leaves the format empty, so nothing is appended.
            switch (nPos)
            {
                case MINUS_VALUE_SPACE_PERCENT:
                    format = ignoreSpaces ? MINUS_VALUE_PERCENT_FORMAT : MINUS_VALUE_SPACE_PERCENT_FORMAT;
                    break;

                case MINUS_VALUE_PERCENT:
                    format = MINUS_VALUE_PERCENT_FORMAT;
                    break;

                case MINUS_PERCENT_VALUE:
                    format = MINUS_PERCENT_VALUE_FORMAT;
                    break;

                case PERCENT_MINUS_VALUE:
                    format = PERCENT_MINUS_VALUE_FORMAT;
                    break;

                case PERCENT_VALUE_MINUS:
                    format = PERCENT_VALUE_MINUS_FORMAT;
                    break;

                case VALUE_MINUS_PERCENT:
                    format = VALUE_MINUS_PERCENT_FORMAT;
                    break;

                case VALUE_PERCENT_MINUS:
                    format = VALUE_PERCENT_MINUS_FORMAT;
                    break;

                case MINUS_PERCENT_SPACE_VALUE:
                    format = ignoreSpaces ? MINUS_PERCENT_VALUE_FORMAT : MINUS_PERCENT_SPACE_VALUE_FORMAT;
                    break;

                case VALUE_SPACE_PERCENT_MINUS:
                    format = ignoreSpaces ? VALUE_PERCENT_MINUS_FORMAT : VALUE_SPACE_PERCENT_MINUS_FORMAT;
                    break;

                case PERCENT_SPACE_VALUE_MINUS:
                    format = ignoreSpaces ? PERCENT_VALUE_MINUS_FORMAT : PERCENT_SPACE_VALUE_MINUS_FORMAT;
                    break;

                case PERCENT_SPACE_MINUS_VALUE:
                    format = ignoreSpaces ? PERCENT_MINUS_VALUE_FORMAT : PERCENT_SPACE_MINUS_VALUE_FORMAT;
                    break;

                case VALUE_MINUS_SPACE_PERCENT:
                    format = ignoreSpaces ? VALUE_MINUS_PERCENT_FORMAT : VALUE_MINUS_SPACE_PERCENT_FORMAT;
                    break;
            }

            builder.AppendFormat(format, value, percentageSymbol);
        }
    }

    /// <summary>
    /// Places the symbol for PercentPositivePattern 0 to 3; for value "25" these give "25 %",
    /// "25%", "%25" and "% 25".
    /// </summary>
    internal static class PositiveLocalizedPercentageFormatter
    {
        private const int RIGHT_WITH_SPACE = 0;
        private const int RIGHT_NO_SPACE = 1;
        private const int LEFT_NO_SPACE = 2;
        private const int LEFT_WITH_SPACE = 3;

        public static void Format(ref StringBuilder builder, string value, string percentageSymbol, bool ignoreSpaces)
        {
            // According to https://msdn.microsoft.com/en-gb/library/system.globalization.numberformatinfo.percentpositivepattern(v=vs.110).aspx
            int nPos = CultureInfo.CurrentCulture.NumberFormat.PercentPositivePattern;

            // Patterns 2 and 3 put the symbol first; only pattern 3 adds the space, so with
            // ignoreSpaces it becomes "%25" like pattern 2.
            if (nPos == LEFT_NO_SPACE || nPos == LEFT_WITH_SPACE)
            {
                builder.Append(percentageSymbol);
            }

            if (nPos == LEFT_WITH_SPACE && !ignoreSpaces)
            {
                builder.Append(' ');
            }

            // Append the value
            builder.Append(value);

            // Pattern 0 is the only trailing-symbol layout with a space. A pattern outside 0 to 3
            // matches none of these checks and yields the bare value.
            if (nPos == RIGHT_WITH_SPACE && !ignoreSpaces)
            {
                builder.Append(' ');
            }

            if (nPos == RIGHT_NO_SPACE || nPos == RIGHT_WITH_SPACE)
            {
                builder.Append(percentageSymbol);
            }
        }
    }
}
