using System;

namespace Drasario.Common
{
    /// <summary>
    /// Gives a field (e.g. an enum value) a tooltip by its localization key rather than by text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class LocalizedTooltipAttribute : Attribute
    {
        public string LocalizationKey { get; }

        public LocalizedTooltipAttribute(string localizationKey)
        {
            LocalizationKey = localizationKey;
        }
    }
}
