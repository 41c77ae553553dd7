/*
 * Static helpers that convert Unity colors to and from packed 0xRRGGBBAA integers and hex strings,
 * approximate gamma/linear conversion with a power of 2, compute perceived luminance and format
 * colors as text. Conversions to integers and hex go through Color32, so float channels are
 * quantized to bytes. ColorToAssetString reuses one static StringBuilder and one number format,
 * both created on its first call.
 */
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Drasario.Common
{
    public static class ColorHelper
    {
        /// <summary>
        /// Weights of red, green and blue in the perceived luminance sum; they add up to 1, so
        /// white gives 1 and black gives 0.
        /// </summary>
        private const float RED_CONTRAST_COEF = 0.299f;
        private const float GREEN_CONTRAST_COEF = 0.587f;
        private const float BLUE_CONTRAST_COEF = 0.114f;

        private static StringBuilder _outputStringBuilder;
        private static NumberFormatInfo _dotDecimalSeparatorNumberFormatInfo;

        /// <summary>
        /// Converts a unsigned int color into r g b a components of the [0;1] range.
        /// </summary>
        /// <param name="colorCode">Unsigned int color, format 0xRRGGBBAA.</param>
        public static Color ColorFromUInt32(uint colorCode)
        {
            // Shifting and then casting to byte keeps only the wanted 8 bits; e.g. 0xFF800040
            // gives r 1, g 128/255 (about 0.502), b 0 and a 64/255 (about 0.251).
            float r = (byte)(colorCode >> 24) / 255f;
            float g = (byte)(colorCode >> 16) / 255f;
            float b = (byte)(colorCode >> 8) / 255f;
            float a = (byte)colorCode / 255f;
            return new Color(r, g, b, a);
        }

        public static string ColorToHexCode(Color color)
        {
            // The implicit Color to Color32 conversion turns each 0..1 channel into a byte, so the
            // result is always eight uppercase hex digits, e.g. opaque red gives FF0000FF.
            Color32 color32 = color;

            return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", color32.r, color32.g, color32.b, color32.a);
        }

        /// <summary>
        /// Converts a hex code into a r g b a components of the [0;1] range.
        /// </summary>
        /// <param name="colorCode">Hex code, format RRGGBB or RRGGBBAA.</param>
        public static Color ColorFromHexCode(Color color, string colorCode)
        {
            // Parsing throws on codes shorter than six characters or on non-hex digits; any length
            // other than 8 leaves alpha at 255.
            byte r = byte.Parse(colorCode.Substring(0, 2), NumberStyles.HexNumber);
            byte g = byte.Parse(colorCode.Substring(2, 2), NumberStyles.HexNumber);
            byte b = byte.Parse(colorCode.Substring(4, 2), NumberStyles.HexNumber);
            byte a = 255; // full opacity by default.

            if (colorCode.Length == 8) // check "A" is included.
            {
                a = byte.Parse(colorCode.Substring(6, 2), NumberStyles.HexNumber);
            }

            return new Color32(r, g, b, a);
        }

        public static uint ColorToUInt32(Color color)
        {
            Color32 color32 = color;

            // Inverse of ColorFromUInt32: opaque red packs to 0xFF0000FF.
            return ((uint)color32.r << 24) | ((uint)color32.g << 16) | ((uint)color32.b << 8) | color32.a;
        }

        public static Color GammaToLinear(Color gammaColor)
        {
            // Exponent 2 approximates the gamma curve, e.g. 0.5 becomes 0.25, and LinearToGamma's
            // square root brings it back to 0.5; alpha is copied unchanged.
            float factor = 2f;
            Color linearColor = Color.black;
            linearColor.r = Mathf.Pow(gammaColor.r, factor);
            linearColor.g = Mathf.Pow(gammaColor.g, factor);
            linearColor.b = Mathf.Pow(gammaColor.b, factor);
            linearColor.a = gammaColor.a;

            return linearColor;
        }

        public static Color LinearToGamma(Color linearColor)
        {
            float factor = 1f / 2f;
            Color gammaColor = Color.black;
            gammaColor.r = Mathf.Pow(linearColor.r, factor);
            gammaColor.g = Mathf.Pow(linearColor.g, factor);
            gammaColor.b = Mathf.Pow(linearColor.b, factor);
            gammaColor.a = linearColor.a;

            return gammaColor;
        }

        public static float ColorToPerceivedLuminance(Color color)
        {
            return color.r * RED_CONTRAST_COEF + color.g * GREEN_CONTRAST_COEF + color.b * BLUE_CONTRAST_COEF;
        }

        public static string ColorToAssetString(Color color, string prefix = null)
        {
            // The builder is created once and emptied by setting Length to 0 on later calls;
            // ToString copies its contents, so earlier results are not changed by later calls.
            if (_outputStringBuilder == null)
            {
                _outputStringBuilder = new StringBuilder();
            }
            else
            {
                _outputStringBuilder.Length = 0; // clear previous setting.
            }

            // A format with '.' as decimal separator keeps the output the same in every culture,
            // e.g. 0.5 never becomes 0,5.
            if (_dotDecimalSeparatorNumberFormatInfo == null)
            {
                _dotDecimalSeparatorNumberFormatInfo = new NumberFormatInfo();
                _dotDecimalSeparatorNumberFormatInfo.NumberDecimalSeparator = ".";
            }

            if (!string.IsNullOrEmpty(prefix))
            {
                _outputStringBuilder.Append(prefix);
            }

            // For opaque red with prefix "c" the result is c{r: 1 , g: 0 , b: 0 , a: 1}.
            _outputStringBuilder.Append("{r: ");
            _outputStringBuilder.Append(color.r.ToString(_dotDecimalSeparatorNumberFormatInfo));
            _outputStringBuilder.Append(" , g: ");
            _outputStringBuilder.Append(color.g.ToString(_dotDecimalSeparatorNumberFormatInfo));
            _outputStringBuilder.Append(" , b: ");
            _outputStringBuilder.Append(color.b.ToString(_dotDecimalSeparatorNumberFormatInfo));
            _outputStringBuilder.Append(" , a: ");
            _outputStringBuilder.Append(color.a.ToString(_dotDecimalSeparatorNumberFormatInfo));
            _outputStringBuilder.Append('}');

            return _outputStringBuilder.ToString();
        }
    }
}
