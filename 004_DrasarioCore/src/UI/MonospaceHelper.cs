using UnityEngine;
using TMPro;
using Drasario.Common;

namespace Drasario.Core.UI
{
    /// <summary>
    /// Builds TextMeshPro mspace tags with an advance of half the font size. Example: font size 36
    /// gives "&lt;mspace=18&gt;".
    /// </summary>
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
            // float.ToString uses the current culture, so a locale with a comma decimal separator
            // produces "18,5" in the tag.
            return $"<mspace={spacing.ToString()}>";
        }

        public static string Begin(float fontSize)
        {
            float spacing = ComputeSpacing(fontSize);
            return $"<mspace={spacing.ToString()}>";
        }

        public static string End()
        {
            return END_MONO_SPACE;
        }
    }
}
