/*
 * Passive value modifier for end-of-race currency rewards that grants a flat bonus for each owned
 * car park building holding a docked vehicle. It applies only when called with the end-race
 * passive flag and an affected currency id, while the current game mode is a GCU3 race on a French
 * or Japanese track. France reads owned buildings from the static performance shop save module and
 * Japan from the editable one. Every other case returns 0.
 */
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Race;
using Drasario.GCU3.Save;
using Drasario.Serialization;

using UnityEngine;

namespace Drasario.GCU3
{
    [UseVisualElements]
    public class ModifierParkedCarsRewards : IValueModifierPassive
    {
        private const string END_RACE_REWARDS_PASSIVE_FLAG = "END_RACE_REWARDS_PASSIVE_FLAG";

        [Tooltip("Currencies type affected by the modifier.")]
        [DtdSerializeField]
        [UniqueIdLinker(typeof(GCU3.Game.CurrencyType))]
        private List<UniqueId> _currenciesTypeAffected = new List<UniqueId>();

        public override int GetFlatModification(int currentValue, object optionalObject = null)
        {
            // The optional object must be a two-item tuple of flag string and currency id;
            // anything else, including null, adds nothing.
            if (optionalObject is not (string passiveFlag, UniqueId currenciesId))
                return 0;

            // We must have the flag of the passive
            if (passiveFlag != END_RACE_REWARDS_PASSIVE_FLAG)
                return 0;

            // If there is nothing in the _currenciesTypeAffected, or if the id is not in the list => we do not do anything.
            if (!_currenciesTypeAffected.Contains(currenciesId))
                return 0;
                
            // We should be using the game mode manager to get the last race.
            if (GameModeManager.Instance.CurrentGameMode is not IGCU3RaceMode raceMode)
                return 0;

            // We need to have the database something is working
            UniqueId? trackCountry = GCU3RaceModeHelpers.GetTrackCountry(raceMode.RaceModeData.Race);
            var configuration = DatabaseManager.Instance.GetCatalog<CountryCatalog>().Data.Configuration;
            if (configuration == null)
                return 0;

            List<GCU3BuildingSaveData> ownedCarDepotSaveData = new();
            // A null track country equals neither configured id, so it falls through to the final
            // branch and returns 0.
            if (trackCountry == configuration.FranceCountryDescriptionUid)
            {
                var generalPerfShopSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>();
                if (generalPerfShopSaveModule == null)
                    return 0;

                ownedCarDepotSaveData.AddRange(generalPerfShopSaveModule.PerfShopSaveData.GetOwnedBuldingOfGivenCategory(BuildingCategory.CarPark));
            }
            else if (trackCountry == configuration.JapanCountryDescriptionUid)
            {
                var generalPerfShopSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>();
                if (generalPerfShopSaveModule == null)
                    return 0;
                ownedCarDepotSaveData.AddRange(generalPerfShopSaveModule.PerfShopSaveData.GetOwnedBuldingOfGivenCategory(BuildingCategory.CarPark));
            }
            else
            {
                // The Building are not available in other country
                return 0;
            }

            if (ownedCarDepotSaveData.Count <= 0)
                return 0;

            int totalValue = 0;
            // Each car park with a docked vehicle adds one full MakeFinalComputation result, so
            // three owned car parks with two docked give twice that result; empty car parks add
            // nothing.
            foreach (GCU3BuildingSaveData carDepotSaveData in ownedCarDepotSaveData)
            {
                if (carDepotSaveData.DockedVehicleModelUID != UniqueId.Invalid)
                    totalValue += MakeFinalComputation(currentValue);
            }

            return totalValue;
        }
    }
}
