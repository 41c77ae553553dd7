/*
 * Passive modifier for end-of-race rewards that pays out when the player owns as many saved
 * vehicles of the hero car's constructor as the vehicle catalog lists for that constructor. The
 * tuple flag and currency are checked first. Then the hero's constructor is resolved, catalog
 * entries with that constructor are counted, and saved player vehicles with that constructor are
 * counted. The computed bonus is multiplied by the catalog count.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Race;
using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Racer;
using Drasario.Racing.Vehicle.Save;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierFullConstructorCollectionRewards : IValueModifierPassive
    {
        private const string END_RACE_REWARDS_PASSIVE_FLAG = "END_RACE_REWARDS_PASSIVE_FLAG";

        [DtdSerializeField]
        [Tooltip("Currencies type affected by the modifier.")]
        [UniqueIdLinker(typeof(CurrencyType))]
        private List<UniqueId> _currenciesTypeAffected = new List<UniqueId>();

        public override int GetFlatModification(int currentValue, object optionalObject = null)
        {
            Tuple<string, UniqueId> modifierData = optionalObject as Tuple<string, UniqueId>;
            if (modifierData == null)
                return 0;

            if (modifierData.Item1 != END_RACE_REWARDS_PASSIVE_FLAG)
                return 0;

            if (!_currenciesTypeAffected.Contains(modifierData.Item2))
                return 0;

            IRacer heroRacer = GCU3RaceModeHelpers.TryRetrieveHero();
            // Every link from the hero down to the vehicle description has to exist, otherwise the
            // result is 0.
            if (heroRacer == null ||
                heroRacer.VehicleActor == null ||
                heroRacer.VehicleActor.VehicleModel == null ||
                heroRacer.VehicleActor.VehicleModel.VehicleDescription == null)
            {
                return 0;
            }

            VehicleDescription heroVehicleDescription = heroRacer.VehicleActor.VehicleModel.VehicleDescription;
            if (heroVehicleDescription.Gameplay == null ||
                heroVehicleDescription.Gameplay.Constructor == null)
            {
                return 0;
            }

            UniqueId constructorUID = heroVehicleDescription.Gameplay.Constructor.UniqueId;
            // A constructor without a valid id cannot be matched against the catalog or the save
            // data, so it returns 0.
            if (constructorUID == UniqueId.Invalid)
                return 0;

            List<VehicleDescription> vehicleDescriptions = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                .GetCatalog<VehicleCatalog>().Data.Descriptions;

            // Counts catalog entries for the constructor, not owned cars.
            int constructorVehiclesCount = 0;
            foreach (VehicleDescription description in vehicleDescriptions)
            {
                if (description.Gameplay.Constructor != null &&
                    description.Gameplay.Constructor.UniqueId == constructorUID)
                {
                    constructorVehiclesCount += 1;
                }
            }

            List<GCU3VehicleSaveData> playerVehicles = TrueSingleton<GCU3SaveStrategy>.Instance
                .GetModule<Save.GCU3PlayerSaveModule>().PlayerSaveData.Vehicles;

            int completedConstructorVehiclesCount = 0;
            // Each saved vehicle whose model has this constructor adds one, so the comparison
            // below uses counts rather than distinct models.
            foreach (VehicleSaveData playerVehicle in playerVehicles)
            {
                if (playerVehicle.VehicleModel.VehicleDescription != null &&
                    playerVehicle.VehicleModel.VehicleDescription.Gameplay != null &&
                    playerVehicle.VehicleModel.VehicleDescription.Gameplay.Constructor != null &&
                    playerVehicle.VehicleModel.VehicleDescription.Gameplay.Constructor.UniqueId == constructorUID)
                {
                    completedConstructorVehiclesCount += 1;
                }
            }

            // For example, with 4 catalog entries for the constructor, owning 4 or more matching
            // saved vehicles passes, while owning 3 returns 0.
            if (completedConstructorVehiclesCount < constructorVehiclesCount)
                return 0;

            // The bonus grows with the size of the constructor's lineup. If the computation gives
            // 50 and the catalog lists 4 entries, the result is 200.
            return MakeFinalComputation(currentValue) * constructorVehiclesCount;
        }
    }
}
