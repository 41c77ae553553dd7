// The country catalog's data in Database.db: France and Japan (each with its localized name; France with the bank
// of names that its races' opponents take), the countries of the two performance shops that its configuration names.
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class CountryData
    {
        public const int France = RaceSelection.France, Japan = 1002;

        public static Fields Data() => CatalogData(
            new[] { Country(France, "France", "COUNTRY_FRANCE", Names("NAME_FRANCE_", 9)),
                Country(Japan, "Japan", "COUNTRY_JAPAN", new object[0]) },
            Description("Drasario.GCU3.Catalogs.CountryConfigurationDescription",
                ("_franceCountryDescriptionUid", France), ("_japanCountryDescriptionUid", Japan)));

        private static object Country(int id, string name, string key, object[] names) =>
            Description("Drasario.GCU3.Catalogs.CountryDescription", ("_uniqueId", id), ("_editionName", name),
                ("_name", F(("_identifier", key))), ("_scene", name), ("_randomPersonNamesBank", names));

        /// <summary>The keys of a bank of names that a race's opponents take: the prefix numbered from 1.</summary>
        private static object[] Names(string prefix, int count)
        {
            var names = new object[count];
            for (int i = 0; i < count; i++) names[i] = F(("_identifier", prefix + (i + 1)));
            return names;
        }
    }
}
