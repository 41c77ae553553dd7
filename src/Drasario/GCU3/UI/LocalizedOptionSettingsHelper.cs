using System.Collections.Generic;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Helper class to facilitate the management of ILocalizedOption settings lists
    /// </summary>
    public static class LocalizedOptionSettingsHelper
    {
        // Public methods ================================================================

        #region Public methods

        /// <summary>
        /// Return a list T_OptionType with the options contained by the local list in parameter
        /// </summary>
        public static IReadOnlyList<T_OptionType> ComputeOptionsList<T_OptionType>(in IReadOnlyList<ILocalizedOptionSettings<T_OptionType>> localizedOptionSettingsList)
        {
            // A new list is built on each call, so the result is not affected by later changes to
            // the source list.
            List<T_OptionType> optionList = new();

            for (int i = 0, count = localizedOptionSettingsList.Count; i < count; ++i)
            {
                ILocalizedOptionSettings<T_OptionType> localizedOptionSettings = localizedOptionSettingsList[i];
                optionList.Add(localizedOptionSettings.Option);
            }

            return optionList;
        }

        /// <summary>
        /// Gets the option localized text from the option and its localizedOptionListSettings
        /// </summary>
        /// <returns>A text characterizing the option</returns>
        public static string OptionTextFormater<T_OptionType>(in IReadOnlyList<ILocalizedOptionSettings<T_OptionType>> localizedOptionSettingsList, in T_OptionType option)
        {
            for (int i = 0, count = localizedOptionSettingsList.Count; i < count; ++i)
            {
                ILocalizedOptionSettings<T_OptionType> localizedOptionSettings = localizedOptionSettingsList[i];
                // Equals on the option type decides the match; the first entry found wins when two
                // entries share an option.
                if (localizedOptionSettings.Option.Equals(option))
                {
                    return localizedOptionSettings.LocalizedString.Text;
                }
            }

            // When no entry holds the option, an empty string is shown instead of throwing.
            return string.Empty;
        }
        #endregion Public methods
    }
}
