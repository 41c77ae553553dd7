using System;
using System.Collections.Generic;

namespace Drasario.CoreUI.TextMeshPro
{
    public static partial class RichTextHelper
    {
        /// <summary>
        /// The names of the rich text tags of a text, in order: "&lt;color=#FFF&gt;&lt;b&gt;" gives
        /// "color", "b"; "&lt;/b&gt;&lt;/color&gt;" gives "/b", "/color". Names are lower case; the
        /// tags that have no closing form (<see cref="NON_CLOSED_TAGS"/>) are left out.
        /// </summary>
        private static List<string> GetTags(string text)
        {
            var tags = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return tags;
            }

            int index = 0;
            while ((index = text.IndexOf('<', index)) != -1)
            {
                int end = text.IndexOf('>', index + 1);
                if (end == -1)
                {
                    break;
                }

                string content = text.Substring(index + 1, end - index - 1);
                int nameEnd = content.IndexOfAny(new[] { '=', ' ' });
                string name = (nameEnd == -1 ? content : content.Substring(0, nameEnd)).Trim().ToLowerInvariant();

                if (name.Length > 0 && Array.IndexOf(NON_CLOSED_TAGS, name.TrimStart('/')) == -1)
                {
                    tags.Add(name);
                }

                index = end + 1;
            }

            return tags;
        }
    }
}
