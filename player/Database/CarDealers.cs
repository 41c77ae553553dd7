// The car dealer catalog's data in Database.db: France's dealer, its scene (player/Career/CarDealer.cs) and the bank
// of the vehicles on its stations (CarDealer.VehicleBank, held by the database manager's bank container).
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class CarDealerData
    {
        public const int France = 8001, VehicleBank = 8101;
        public const string Scene = "CarDealer_France";

        public static Fields Data() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.CarDealerDescription",
            ("_uniqueId", France), ("_editorName", "France"), ("_localizedName", F(("_identifier", "CARDEALER_FRANCE"))),
            ("_sceneName", Scene), ("_vehicleBankUId", VehicleBank), ("_country", CountryData.France)) });

        /// <summary>The passive catalog that the dealer's and the shop's modes read: the part workshop's first engineer's, a boost of
        /// the body's mass reduction for parts above level 0.</summary>
        public static Fields Passives() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.PassiveDescription", ("_uniqueId", WeightBoost),
            ("_editorName", "WeightBoost"), ("_passive", New("Drasario.GCU3.UnlockDynamicCharacteristicBoost", ("_dynamicCharacteristicList", new[] { "BodyMassReduction" }),
                ("_titleLocalizedString", F(("_identifier", "PASSIVE_WEIGHT_BOOST"))), ("_descriptionLocalizedString", F(("_identifier", "PASSIVE_WEIGHT_BOOST_DESCRIPTION")))))) });

        public const int WeightBoost = 9301;
    }
}
