// The localization catalog's data in Database.db: English, with no strings yet, and the catalog's configuration.
using static Drasario.Player.DatabaseFile;

namespace Drasario.Player
{
    public static class LocalizationData
    {
        public const int English = 1;

        public static Fields Data() => CatalogData(
            new[] { Description("Drasario.Core.Localization.Localization", ("_uniqueId", English),
                ("_languageName", "English"), ("_localizedName", "English"), ("_languageCode", "eng"), ("_contexts", new object[0])) },
            Description("Drasario.Core.Localization.LocalizationCatalogConfiguration"));
    }
}
