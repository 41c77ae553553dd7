// What the career buys with, built as the assets the database manager and the save's settings hold: the currency
// types (the credits) and their mapper (the main currency), the player's starting credits, each dealer car's price (the item
// prices' vehicle model data), each light body's price (its performance part data) and the bank of the vehicles on France's car dealer stations
// (in the root scene's bank container, Opponents).
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Career
{
    public static class Prices
    {
        /// <summary>The main currency (the credits), the player's starting credits, and each model's price.</summary>
        public const int Credits = 9001, StartingCredits = 30000, PartWorkshopPrice = 4000, LightBodyPrice = 1500;
        private static readonly int[] ModelPrices = { 20000, 25000 };

        public static ScriptableObject CurrencyTypeDataMapper() => Asset("Drasario.GCU3.Currency.CurrencyTypeDataMapper", ("_mainCurrencyUid", Credits));

        /// <summary>The currency types: the credits (icon blank).</summary>
        public static ScriptableObject CurrencyTypeDataSettings() => Asset("Drasario.GCU3.Currency.CurrencyTypeDataSettings", ("_currencies", new object[] {
            F(("_uniqueId", Credits), ("_editionName", "Credits"), ("_name", F(("_identifier", "CURRENCY_CREDITS")))) }));

        public static object[] StartingCurrencies() => new object[] { F(("_currencyTypeId", Credits), ("_credits", StartingCredits)) };

        /// <summary>The buildings' ranks' prices: the part workshop's first rank.</summary>
        public static ScriptableObject BuildingRankCurrencyData() => Asset("Drasario.GCU3.Currency.BuildingRankCurrencyData", ("_defaultPrice", new object[0]),
            ("_buildingRankCurrencies", new object[] { F(("BlueprintUid", BuildingData.PartWorkshop), ("BlueprintName", "PartWorkshop"),
                ("RankUid", BuildingData.PartWorkshopRank), ("RankIndex", 0), ("RankPrice", new object[] { F(("_currencyTypeId", Credits), ("_credits", PartWorkshopPrice)) })) }));

        /// <summary>The performance parts' prices: each vehicle's stock body (nothing) and light body.</summary>
        public static ScriptableObject PerformancePartCurrencyData()
        {
            var parts = new System.Collections.Generic.List<object>();
            foreach (var v in RaceSelection.Vehicles)
            {
                for (int level = 0; level < 2; level++)
                    parts.Add(F(("VehicleDescriptionId", v.vehicle), ("TypeId", VehicleData.WeightReduction), ("VehicleItemId", VehicleData.Parts(v.vehicle)[level]),
                        ("VisualScore", 1), ("VehicleItemPrice", new object[] { F(("_currencyTypeId", Credits), ("_credits", level * LightBodyPrice)) })));
            }
            return Asset("Drasario.GCU3.Currency.VehiclePartCurrencyData", ("_defaultPrice", new object[0]),
                ("_vehiclePartTypes", new object[] { VehicleData.WeightReduction }), ("_vehiclePartCurrencies", parts));
        }

        public static ScriptableObject VehicleModelCurrencyData()
        {
            var models = new object[RaceSelection.Vehicles.Length];
            for (int i = 0; i < models.Length; i++)
            {
                models[i] = F(("VehicleDescriptionId", RaceSelection.Vehicles[i].vehicle), ("VehicleModelId", RaceSelection.Vehicles[i].model),
                    ("VisualScore", 1), ("VehicleModelPrice", new object[] { F(("_currencyTypeId", Credits), ("_credits", ModelPrices[i])) }));
            }
            return Asset("Drasario.GCU3.Currency.VehicleModelCurrencyData", ("_defaultPrice", new object[0]), ("_vehicleModelCurrencies", models));
        }

        /// <summary>France's car dealer's vehicle bank (CarDealerData.VehicleBank), a preset of each model, in the bank container.</summary>
        public static ScriptableObject DealerBank()
        {
            var presets = new object[RaceSelection.Vehicles.Length];
            for (int i = 0; i < presets.Length; i++)
            {
                ScriptableObject preset = Asset("Drasario.GCU3.Vehicle.Configuration.VehiclePreset", ("_configuration", F(("_modelUniqueId", RaceSelection.Vehicles[i].model))));
                preset.name = "CarDealer_" + RaceSelection.Vehicles[i].model;
                presets[i] = F(("Preset", preset));
            }
            return Asset("Drasario.GCU3.Vehicle.Configuration.VehiclePresetBank", ("_uniqueId", CarDealerData.VehicleBank), ("_vehiclePresets", presets));
        }
    }
}
