// The localization catalog's data in Database.db: English, with its strings (Strings.English), and the catalog's
// configuration.
using System.Collections.Generic;
using static Drasario.Player.DatabaseFile;

namespace Drasario.Player
{
    public static class LocalizationData
    {
        public const int English = 1;

        public static Fields Data() => CatalogData(
            new[] { Description("Drasario.Core.Localization.Localization", ("_uniqueId", English),
                ("_languageName", "English"), ("_localizedName", "English"), ("_languageCode", "eng"), ("_contexts", new object[0]),
                ("_strings", Table(Strings.English))) },
            Description("Drasario.Core.Localization.LocalizationCatalogConfiguration"));

        private static Dictionary<string, string> Table((string key, string text)[] strings)
        {
            var table = new Dictionary<string, string>();
            foreach ((string key, string text) in strings) table.Add(key, text);
            return table;
        }
    }
}
