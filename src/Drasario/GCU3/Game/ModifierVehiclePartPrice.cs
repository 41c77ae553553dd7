/*
 * Passive price modifier for vehicle part upgrades. The caller boxes a
 * VehiclePartPriceModifierParameters value as the optional object. The computation applies only
 * when the part type and the currency are both listed. When _onlyLastLevel is set, the part must
 * also be at or near the highest level available in the current country's part availability table.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.PerformanceShop;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierVehiclePartPrice : IValueModifierPassive
    {
        /// <summary>
        /// Carries the part type, the currency and the part level from the pricing caller to this
        /// modifier in a single argument.
        /// </summary>
        public struct VehiclePartPriceModifierParameters
        {
            public UniqueId VehiclePartTypeId;
            public UniqueId CurrencyTypeId;
            public int PartLevel;

            public VehiclePartPriceModifierParameters(UniqueId vehiclePartTypeId, UniqueId currencyTypeId, int level)
            {
                this.VehiclePartTypeId = vehiclePartTypeId;
                this.CurrencyTypeId = currencyTypeId;
                this.PartLevel = level;
            }
        }

        [DtdSerializeField]
        [Tooltip("The modifier is just applied on the last level.")]
        private bool _onlyLastLevel = true;
        
        [DtdSerializeField]
        [Tooltip("The modifier applied to these part types.")]
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        public List<UniqueId> _vehiclePartTypeIdList = new List<UniqueId>();
        
        [DtdSerializeField]
        [Tooltip("Currencies type affected by the modifier.")]
        [UniqueIdLinker(typeof(CurrencyType))]
        private List<UniqueId> _currenciesTypeAffected = new List<UniqueId>();

        #region IValueModifierPassive Implementation

        public override int GetFlatModification(int currentValue, object optionalObject = null)
        {
            // The default value is replaced only when the argument really is this struct, and any
            // other argument returns 0.
            VehiclePartPriceModifierParameters vehiclePartPriceData = new VehiclePartPriceModifierParameters();
            if (optionalObject != null && optionalObject is VehiclePartPriceModifierParameters)
            {
                vehiclePartPriceData = (VehiclePartPriceModifierParameters) optionalObject;
            }
            else
            {
                return 0;
            }

            if (!_vehiclePartTypeIdList.Contains(vehiclePartPriceData.VehiclePartTypeId))
                return 0;

            if (!_currenciesTypeAffected.Contains(vehiclePartPriceData.CurrencyTypeId))
                return 0;

            // The catalog, game mode and availability lookups below run only when the last-level
            // restriction is enabled.
            if (_onlyLastLevel)
            {
                var vehiclePartTypeCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                    .GetCatalog<VehiclePartTypeCatalog>();
                var vehiclePartType = vehiclePartTypeCatalog.GetDescription(vehiclePartPriceData.VehiclePartTypeId);
                // Game modes whose data does not implement ICountryGameModeData pass
                // UniqueId.Invalid as the country to the availability check.
                var countryId = (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode
                    .Data as ICountryGameModeData)?.CountryId ?? UniqueId.Invalid;

                var partAvailablePerCountry =
                    BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                        .GetScriptableObject<PartAvailablePerCountry>();

                // Part types without dynamic influences are logged as an error and never receive
                // the discount, and this check runs only when _onlyLastLevel is set.
                if (!vehiclePartType.HasDynamicInfluences)
                {
                    IDrasarioLogger.LogError<GCU3Tags.Passives>(
                        "This part doesn't have dynamic influence [" + vehiclePartType.Name + "]");
                    return 0;
                }

                // The availability table reports the current and maximum levels for this part type
                // and level in the country, and a level that is not available there returns 0.
                if (!partAvailablePerCountry.IsPartTypeLevelAvailableInThisCountry(countryId, vehiclePartType.UniqueId,
                        vehiclePartPriceData.PartLevel, out int currentPartLevel, out int maxPartLevel))
                {
                    return 0;
                }

                // The computation applies only when the current level is at least maxPartLevel -
                // 1. For example, with maxPartLevel 5, level 4 passes and level 3 returns 0.
                if (currentPartLevel < maxPartLevel - 1)
                {
                    return 0;
                }
            }

            return MakeFinalComputation(currentValue);
        }

        #endregion
    }
}
