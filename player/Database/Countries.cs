// The country catalog's data in Database.db: France and Japan, the countries of the two performance shops that
// its configuration names.
using static Drasario.Player.DatabaseFile;

namespace Drasario.Player
{
    public static class CountryData
    {
        public const int France = RaceSelection.France, Japan = 1002;

        public static Fields Data() => CatalogData(
            new[] { Country(France, "France"), Country(Japan, "Japan") },
            Description("Drasario.GCU3.Catalogs.CountryConfigurationDescription",
                ("_franceCountryDescriptionUid", France), ("_japanCountryDescriptionUid", Japan)));

        private static object Country(int id, string name) => Description("Drasario.GCU3.Catalogs.CountryDescription",
            ("_uniqueId", id), ("_editionName", name), ("_scene", name));
    }
}
