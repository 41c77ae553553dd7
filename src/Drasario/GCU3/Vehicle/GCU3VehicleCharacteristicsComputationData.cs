/*
 * Turns the parts fitted to a vehicle into per-characteristic influence levels, and then into a
 * DynamicSettings instance. The source is either a live IVehicleActor or a VehicleSaveData, fixed
 * by the constructor used, and each constructor fetches the DynamicCharacteristicRepartition
 * scaling asset and runs UpdateCharacteristics once. Each rebuild collects the parts into a
 * scratch dictionary keyed by part type id, adds each part's leveled catalog influence plus any
 * unlocked passive boost into the characteristic dictionary, and then empties the scratch
 * dictionary. GetDynamicLevel and UpdateDynamicSettings read the stored levels, and Delete clears
 * and drops every reference.
 */
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Characteristics;
using Drasario.Racing.Vehicle.Save;
using Drasario.Vehicle;

namespace Drasario.GCU3.Vehicle
{
    public class GCU3VehicleCharacteristicsComputationData : IVehicleCharacteristicsComputationData, IDeletable
    {
        private IVehicleActor _actor;
        private VehicleSaveData _vehicleSaveData;
        private DynamicCharacteristicRepartition _dynamicCharacteristicRepartition;

        /// <summary>
        /// Level per characteristic, read by GetDynamicLevel and rebuilt from empty by each
        /// UpdateCharacteristics.
        /// </summary>
        private Dictionary<DynamicCharacteristic, float> _characteristicsInfluencers =
            new Dictionary<DynamicCharacteristic, float>(new DynamicCharacteristicComparer());

        /// <summary>
        /// Scratch map from part type id to part, filled and emptied within a single rebuild, so it
        /// holds nothing between calls.
        /// </summary>
        private Dictionary<UniqueId, VehiclePart> _partsByType = new Dictionary<UniqueId, VehiclePart>();

        public GCU3VehicleCharacteristicsComputationData(VehicleSaveData vehicleSaveData)
        {
            _vehicleSaveData = vehicleSaveData;

            // The repartition asset must be fetched before UpdateCharacteristics, which scales
            // every influence by it.
            GetDynamicCharacteristicRepartition();

            UpdateCharacteristics();
        }

        public GCU3VehicleCharacteristicsComputationData(IVehicleActor actor)
        {
            _actor = actor;

            GetDynamicCharacteristicRepartition();

            UpdateCharacteristics();
        }

        private void GetDynamicCharacteristicRepartition()
        {
            _dynamicCharacteristicRepartition =
                BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                    .GetScriptableObject<DynamicCharacteristicRepartition>();

            // A missing asset is logged, and the field stays null.
            if (_dynamicCharacteristicRepartition == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>($"There is no [{nameof(DynamicCharacteristicRepartition)}] !");
            }
        }

        public void UpdateCharacteristics()
        {
            // Both maps are cleared first so that levels from a previous rebuild never mix with
            // the new ones. The actor source is checked before the save data, and each constructor
            // sets only one of them.
            _characteristicsInfluencers.Clear();
            _partsByType.Clear();

            if (_actor != null)
            {
                ConstructFromActor(_actor);
            }
            else if (_vehicleSaveData != null)
            {
                ConstructFromSaveData_SubOptimal(_vehicleSaveData);
            }
        }

        public virtual DynamicSettings ConstructDynamicSettings(object optionalParameters = null)
        {
            // Starts from a DynamicSettings built with 0 and lets UpdateDynamicSettings overwrite
            // each level field it sets.
            DynamicSettings dynamicSettings = new DynamicSettings(0f);

            UpdateDynamicSettings(dynamicSettings);

            return dynamicSettings;
        }

        public float GetDynamicLevel(DynamicCharacteristic dynamicCharacteristic)
        {
            // A characteristic that no part influenced reads as 0. A bonus with no entry therefore
            // gives 0, and a degradation with no entry leaves its bonus unscaled (factor 1 − 0 =
            // 1).
            if (_characteristicsInfluencers.TryGetValue(dynamicCharacteristic, out float value))
            {
                return value;
            }

            return 0f;
        }
        
        /// <summary>
        /// Paired characteristics scale a bonus by one minus its opposing malus. Example: BodyMassReduction
        /// 0.8 and BodyMassReductionDegradation 0.25 give MassLevel 0.8 × 0.75 = 0.6.
        /// </summary>
        public void UpdateDynamicSettings(DynamicSettings dynamicSettings)
        {
            dynamicSettings.MassLevel =
                GetDynamicLevel(DynamicCharacteristic.BodyMassReduction) * (1f -
                                                                 GetDynamicLevel(DynamicCharacteristic.BodyMassReductionDegradation));

            // Unpaired characteristics are copied with no degradation factor: RPMMax,
            // GearShifting, SpeedLateralToLongitudinalConversion, KERSEfficiency, AeroDamping and
            // AeroLateralDamping.
            dynamicSettings.EngineRpmLevel = GetDynamicLevel(DynamicCharacteristic.RPMMax);

            dynamicSettings.EngineLowRpmTorqueCurveLevel =
                GetDynamicLevel(DynamicCharacteristic.TorqueLowRPM) * (1f -
                                                                       GetDynamicLevel(DynamicCharacteristic
                                                                           .TorqueLowRPMDegradation));
            dynamicSettings.EngineHighRpmTorqueCurveLevel =
                GetDynamicLevel(DynamicCharacteristic.TorqueHighRPM) * (1f -
                                                                        GetDynamicLevel(DynamicCharacteristic
                                                                            .TorqueHighRPMDegradation));

            dynamicSettings.GearBoxEfficiencyLevel =
                GetDynamicLevel(DynamicCharacteristic.GearEfficiency) * (1f -
                                                                                 GetDynamicLevel(
                                                                                     DynamicCharacteristic
                                                                                         .GearEfficiencyDegradation));
            dynamicSettings.GearBoxRatioLevel =
                GetDynamicLevel(DynamicCharacteristic.GearRatio) * (1f -
                                                                         GetDynamicLevel(
                                                                             DynamicCharacteristic.GearRatioDegradation));
            dynamicSettings.GearBoxShiftingLevel = GetDynamicLevel(DynamicCharacteristic.GearShifting);
            dynamicSettings.DriftToLongitudinalBoostLevel =
                GetDynamicLevel(DynamicCharacteristic
                    .SpeedLateralToLongitudinalConversion);
            dynamicSettings.BrakingLevel = GetDynamicLevel(DynamicCharacteristic.Brake) *
                                           (1f - GetDynamicLevel(DynamicCharacteristic.BrakeDegradation));
            dynamicSettings.KersLevel = GetDynamicLevel(DynamicCharacteristic.KERSEfficiency);
            dynamicSettings.AeroLoadLevel =
                GetDynamicLevel(DynamicCharacteristic.AeroLoad) * (1f - GetDynamicLevel(DynamicCharacteristic
                    .AeroLoadDegradation));
            dynamicSettings.AeroDampingLevel = GetDynamicLevel(DynamicCharacteristic.AeroDamping);
            dynamicSettings.AeroLateralDampingLevel = GetDynamicLevel(DynamicCharacteristic.AeroLateralDamping);
            dynamicSettings.LateralFrictionLevel = GetDynamicLevel(DynamicCharacteristic.FrictionLateral) *
                                                   (1f - GetDynamicLevel(DynamicCharacteristic
                                                       .FrictionLateralDegradation));
            dynamicSettings.LongitudinalFrictionLevel = GetDynamicLevel(DynamicCharacteristic.FrictionLongitudinal) *
                                                        (1f - GetDynamicLevel(DynamicCharacteristic.FrictionLongitudinalDegradation));
        }

        /// <summary>
        /// Efficient method to compute characteristic influences. Constructs a dictionary from VehiclePartTypeDescription unique IDs to VehiclePart catalog data and builds characteristic influence from it.
        /// </summary>
        private void ConstructFromActor(IVehicleActor actor)
        {
            _partsByType.Clear();

            // Each key is the part type description's UniqueId, reached through the IDescription
            // interface, and each value is the part the actor has fitted for that type.
            foreach (KeyValuePair<VehiclePartTypeDescription, VehicleActorPart> pair in actor.PartsModule.PartsByType)
            {
                _partsByType.Add(((IDescription)pair.Key).UniqueId, pair.Value.VehiclePart);
            }

            PopulateDataFromParts(_partsByType);

            _partsByType.Clear();
        }
        
        /// <summary>
        /// NOT EFFICIENT : sub-optimal method to compute characteristic influences. Will query VehicleModel for specific parts based on the save data part data. 
        /// </summary>
        private void ConstructFromSaveData_SubOptimal(VehicleSaveData vehicleSaveData)
        {
            VehicleCatalog vehicleCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                .GetCatalog<VehicleCatalog>();
            
            // Builds a message naming each missing input (save data, catalog, or catalog not
            // loaded) and leaves the levels empty, as UpdateCharacteristics already cleared them.
            if (vehicleSaveData == null || vehicleCatalog == null || ((ICatalog)vehicleCatalog).IsCatalogLoaded == false)
            {
                Logger.LogError(GetType().Name,
                    "Can not ConstructFromSaveData_SubOptimal : "
                    + (vehicleSaveData == null ? "No vehicle data " : "")
                    + (vehicleCatalog == null ? "No vehicle catalog " : !((ICatalog)vehicleCatalog).IsCatalogLoaded ? "Vehicle Catalog is not loaded" : ""));
                return;
            }

            VehicleModel vehicleModel = vehicleSaveData.VehicleModel;

            _partsByType.Clear();
            foreach (VehiclePartSaveData partData in vehicleSaveData.PartsData)
            {
                // Each saved entry is resolved through the VehicleModel by part type id and
                // current part id. Entries that resolve to null are skipped, and the resolved
                // part's own PartTypeId becomes the key.
                VehiclePart part = vehicleModel.GetPartDescription(partData.TypeUniqueID, partData.CurrentPartUniqueID);
                if (part != null)
                {
                    _partsByType.Add(part.PartTypeId, part);
                }
            }
            
            PopulateDataFromParts(_partsByType);
           
            _partsByType.Clear();
        }
        
        private void PopulateDataFromParts(Dictionary<UniqueId, VehiclePart> partsByType)
        {
            foreach (VehiclePart part in partsByType.Values)
            {
                // A part whose collection has no influence table contributes nothing.
                VehiclePartTypeInfluences influences = part.PartCollection.PartTypeInfluences;
                if (influences != null)
                {
                    AddPartInfluence(influences, part.Level);
                }
            }
        }
        
        private void AddPartInfluence(VehiclePartTypeInfluences influences, int partLevel)
        {
            foreach (VehicleLeveledInfluences leveledInfluences in influences.Influences)
            {
                // The catalog value depends on the part's level, and the same level is passed on
                // to look up the passive boost.
                float influenceFromCatalog = leveledInfluences.GetInfluence(partLevel);
                AddCharacteristicInfluence(leveledInfluences.Characteristic, influenceFromCatalog,
                    partLevel);
            }
        }

        private void AddCharacteristicInfluence(DynamicCharacteristic dynamicCharacteristic, float influenceFromCatalog,
            int partLevel)
        {
            float influence = 0f;
            // Example with made-up asset values: a catalog influence of 0.5 and a
            // PartsMaximumInfluence of 0.8 give 0.4. If the passive for this characteristic and
            // level is unlocked and PassivesMaximumInfluence is 0.2, the level becomes 0.6.
            float partInfluence = influenceFromCatalog * _dynamicCharacteristicRepartition.PartsMaximumInfluence;
            influence += partInfluence;

            // Passive boosts apply only when a game mode is running and has a
            // PassivesGamemodeModule, and the unlock is checked for the pair of characteristic and
            // part level.
            IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;
            if (gameMode != null && gameMode.TryGetFirstModuleOfType(out GameModes.PassivesGamemodeModule passivesGamemodeModule))
            {
                UnlockDynamicCharacteristicBoost.DynamicBoostData dynamicCharacteristicBoostData =
                    new UnlockDynamicCharacteristicBoost.DynamicBoostData(dynamicCharacteristic, partLevel);
                
                if (passivesGamemodeModule.IsTargetUnlocked(dynamicCharacteristicBoostData))
                {
                    influence += _dynamicCharacteristicRepartition.PassivesMaximumInfluence;
                }
            }

            // An existing entry is replaced, not added to, so when several parts touch one
            // characteristic, the last one enumerated sets its level.
            if (!_characteristicsInfluencers.ContainsKey(dynamicCharacteristic))
            {
                _characteristicsInfluencers.Add(dynamicCharacteristic, influence);
            }
            else
            {
                _characteristicsInfluencers[dynamicCharacteristic] = influence;
            }
        }

        public virtual void Delete()
        {
            // Delete ends the instance's use: both maps and both sources are null afterwards, so
            // no other member may be called.
            _characteristicsInfluencers.Clear();
            _partsByType.Clear();

            _characteristicsInfluencers = null;
            _partsByType = null;
            _actor = null;
            _vehicleSaveData = null;
        }
    }
}
