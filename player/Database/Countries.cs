// The country catalog's data in Database.db: France and Japan (each with its localized name), the countries of
// the two performance shops that its configuration names.
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class CountryData
    {
        public const int France = RaceSelection.France, Japan = 1002;

        public static Fields Data() => CatalogData(
            new[] { Country(France, "France", "COUNTRY_FRANCE"), Country(Japan, "Japan", "COUNTRY_JAPAN") },
            Description("Drasario.GCU3.Catalogs.CountryConfigurationDescription",
                ("_franceCountryDescriptionUid", France), ("_japanCountryDescriptionUid", Japan)));

        private static object Country(int id, string name, string key) => Description("Drasario.GCU3.Catalogs.CountryDescription",
            ("_uniqueId", id), ("_editionName", name), ("_name", F(("_identifier", key))), ("_scene", name));
    }
}
