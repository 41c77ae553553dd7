// The localization catalog's data in Database.db: English, with its strings (Strings.English), and the catalog's
// configuration, which names English's specific culture, en-US (the first specific culture of the language's code,
// en-001, is a custom culture whose number no RegionInfo takes: the account's date of birth and creation build one).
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
            Description("Drasario.Core.Localization.LocalizationCatalogConfiguration",
                ("_specificCultureRemappings", new Dictionary<string, string> { { "eng", "en-US" } })));

        private static Dictionary<string, string> Table((string key, string text)[] strings)
        {
            var table = new Dictionary<string, string>();
            foreach ((string key, string text) in strings) table.Add(key, text);
            return table;
        }
    }
}
