/*
 * Builds TextMeshPro mspace opening tags whose per-character width is half the font size, and the
 * matching closing tag. For example, font size 36 gives <mspace=18>, and text placed between Begin
 * and End is laid out monospaced.
 */
using UnityEngine;
using TMPro;
using System.Globalization;
using Drasario.Common;

namespace Drasario.Core.UI
{
    public static class MonospaceHelper
    {
        private static readonly float MONO_SPACE_RATIO = 0.5f;
        private static readonly string END_MONO_SPACE = "</mspace>";

        public static float ComputeSpacing(TextMeshProUGUI text)
        {
            return ComputeSpacing(text.fontSize);
        }

        public static float ComputeSpacing(float fontSize)
        {
            return fontSize * MONO_SPACE_RATIO;
        }

        public static string Begin(TextMeshProUGUI text)
        {
            float spacing = ComputeSpacing(text);
            // Formatted with the invariant culture so the tag always uses a period decimal separator,
            // e.g. "18.5".
            return $"<mspace={spacing.ToString(CultureInfo.InvariantCulture)}>";
        }

        /// <summary>
        /// Produces the same tag as the component overload for callers that have only a font size,
        /// e.g. 25 gives &lt;mspace=12.5&gt;.
        /// </summary>
        public static string Begin(float fontSize)
        {
            float spacing = ComputeSpacing(fontSize);
            return $"<mspace={spacing.ToString(CultureInfo.InvariantCulture)}>";
        }

        public static string End()
        {
            return END_MONO_SPACE;
        }
    }
}
