// Stand-in for the I2 Localization plug-in (I2.Loc): not the library; part files only import the namespace and
// call nothing from it, so this holds the manager alone, with no language source loaded.
namespace I2.Loc
{
    public static class LocalizationManager
    {
        public static string CurrentLanguage { get; set; } = "English";

        /// <summary>No source is loaded, so no term has a translation.</summary>
        public static string GetTranslation(string Term) => null;
    }
}
