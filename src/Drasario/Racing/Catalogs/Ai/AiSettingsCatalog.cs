/*
 * Defines the serialized AI settings data and how it becomes blob assets in a BlobAssetDatabase.
 * The catalog passes register and unregister calls to its configuration description, and does
 * nothing when that configuration is null. The configuration owns a settings container with one
 * list per settings category plus an FSM container. Registration runs in three stages: the
 * per-category lists, then each path-following entry under six blob types, then state settings
 * followed by FSM structure settings. Unregistration walks the same lists in the same order.
 * Lookups by id scan a list and return the first match, or null when none matches.
 */
using System;
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
    /// <summary>
    /// Pairs a unique id and a display name with a data object holding the PID values. It supplies
    /// both the blob content (BuildBlob) and the key describing that blob (GetBlobifiableInfo).
    /// </summary>
    public class VehicleAiSteeringControlPidSettings : IUnique, IBlobifiableWithInfo<PidSettingsBlob>
    {
        public UniqueId UniqueId => _uniqueId;
        public string Name => _name;

        public VehicleAiSteeringControlPidSettingsData Data => _data;

        /// <summary>
        /// Starts as UniqueId.NeedsRegistration. GetBlobifiableInfo casts whatever id is stored at
        /// call time to int, so the blob key follows the id held when registration runs.
        /// </summary>
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;

        [DtdSerializeField]
        private string _name = "Steering Control PID Settings";

        [DtdSerializeField]
        private VehicleAiSteeringControlPidSettingsData _data = new VehicleAiSteeringControlPidSettingsData();

        public override string ToString()
        {
            // Example: with the default name and an id whose text is X, this returns "Steering
            // Control PID Settings[X]".
            return $"{_name}[{UniqueId.ToString()}]";
        }

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            // The root is taken by ref, so the six assignments below write straight into the
            // builder's memory. Assigning to a non-ref copy would leave the built blob with
            // default values.
            ref PidSettingsBlob pidSettingsBlob = ref blobBuilder.ConstructRoot<PidSettingsBlob>();

            // Copies each field of the data object one to one. A field added to PidSettingsBlob
            // stays at its default unless it is also assigned here.
            pidSettingsBlob.coefficients = Data.Coefficients;
            pidSettingsBlob.errorHistorySettings = Data.ErrorHistorySettings;
            pidSettingsBlob.integralErrorSettings = Data.IntegralErrorSettings;
            pidSettingsBlob.derivativeErrorSettings = Data.DerivativeErrorSettings;
            pidSettingsBlob.errorRange = Data.ErrorRange;
            pidSettingsBlob.outputRange = Data.OutputRange;
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            // The key is the int-cast unique id with a fixed 0 as the second argument. Two
            // settings sharing an id therefore produce the same info.
            return BlobifiableInfo.CreateBlobifiableInfo<PidSettingsBlob>((int)_uniqueId, 0);
        }
    }

    /// <summary>
    /// Serialized PID parameters. By default all three coefficients are zero, the error range spans
    /// the whole float range, and the output range is -5 to 5.
    /// </summary>
    public class VehicleAiSteeringControlPidSettingsData
    {
        public PidCoefficients Coefficients => _coefficients;
        public PidErrorHistorySettings ErrorHistorySettings => _errorHistorySettings;
        public PidIntegralErrorSettings IntegralErrorSettings => _integralErrorSettings;
        public PidDerivativeErrorSettings DerivativeErrorSettings => _derivativeErrorSettings;
        public Vector2 ErrorRange => _errorRange;
        public Vector2 OutputRange => _outputRange;

        [DtdSerializeField]
        private PidCoefficients _coefficients = new PidCoefficients(0.0f, 0.0f, 0.0f);

        [DtdSerializeField]
        private PidErrorHistorySettings _errorHistorySettings = new PidErrorHistorySettings(0);

        [DtdSerializeField]
        private PidIntegralErrorSettings _integralErrorSettings = new PidIntegralErrorSettings(float.MinValue, float.MaxValue, 0.0f);

        [DtdSerializeField]
        private PidDerivativeErrorSettings _derivativeErrorSettings = new PidDerivativeErrorSettings(0);

        [DtdSerializeField]
        [Tooltip("The [min;max] range that the error can have.")]
        private Vector2 _errorRange = new Vector2(float.MinValue, float.MaxValue);
        [DtdSerializeField]
        [Tooltip("The [min;max] range that the output of the PID can have.")]
        private Vector2 _outputRange = new Vector2(-5.0f, 5.0f);
    }

    /// <summary>
    /// Groups every AI settings list that a configuration owns. Each typed getter below forwards to
    /// GetSettingsFromId with the matching list. The two FSM lookups go through the nested FSM
    /// container.
    /// </summary>
    public class VehicleAiSettingsContainer
    {
        public List<VehicleAiPathFollowingSettings> PathFollowingSettings => _pathFollowingSettings;
        public List<VehicleAiAvoidanceSettings> AvoidanceSettings => _avoidanceSettings;
        public List<VehicleAiHeatmapSettings> HeatmapSettings => _heatmapSettings;
        public List<VehicleAiRoutePlanificationSettings> RoutePlanificationSettings => _routePlanificationSettings;
        public List<VehicleAiExtrapolationSettings> ExtrapolationSettings => _extrapolationSettings;
        public List<VehicleAiRacingLineToPathSettings> RacingLineToPathSettings => _racingLineToPathSettings;
        public List<VehicleAiSteeringControlPidSettings> SteeringControlPidSettings => _steeringControlPidSettings;
        public VehicleAiFsmSettingsContainer FsmSettingsContainer => _fsmSettingsContainer;
        
        [DtdSerializeField]
        private List<VehicleAiPathFollowingSettings> _pathFollowingSettings = new List<VehicleAiPathFollowingSettings>();

        [DtdSerializeField]
        private List<VehicleAiAvoidanceSettings> _avoidanceSettings = new List<VehicleAiAvoidanceSettings>();

        [DtdSerializeField]
        private List<VehicleAiHeatmapSettings> _heatmapSettings = new List<VehicleAiHeatmapSettings>();

        [DtdSerializeField]
        private List<VehicleAiRoutePlanificationSettings> _routePlanificationSettings = new List<VehicleAiRoutePlanificationSettings>();

        [DtdSerializeField]
        private List<VehicleAiExtrapolationSettings> _extrapolationSettings = new List<VehicleAiExtrapolationSettings>();

        [DtdSerializeField]
        private List<VehicleAiRacingLineToPathSettings> _racingLineToPathSettings = new List<VehicleAiRacingLineToPathSettings>();

        [DtdSerializeField]
        private List<VehicleAiSteeringControlPidSettings> _steeringControlPidSettings = new List<VehicleAiSteeringControlPidSettings>();

        /// <summary>
        /// Holds the state settings and FSM structure settings lists. Registration reads both
        /// lists, and each FSM structure blobifiable is handed the whole state list.
        /// </summary>
        [DtdSerializeField]
        private VehicleAiFsmSettingsContainer _fsmSettingsContainer = new VehicleAiFsmSettingsContainer();
        
        public VehicleAiPathFollowingSettings GetPathFollowingSettings(UniqueId uniqueId)
        {
            return GetSettingsFromId(uniqueId, _pathFollowingSettings);
        }

        public VehicleAiAvoidanceSettings GetAvoidanceSettings(UniqueId uniqueId)
        {
            return GetSettingsFromId(uniqueId, _avoidanceSettings);
        }

        public VehicleAiHeatmapSettings GetHeatmapSettings(UniqueId uniqueId)
        {
            return GetSettingsFromId(uniqueId, _heatmapSettings);
        }

        public VehicleAiExtrapolationSettings GetExtrapolationSettings(UniqueId uniqueId)
        {
            return GetSettingsFromId(uniqueId, _extrapolationSettings);
        }

        public VehicleAiRacingLineToPathSettings GetRacingLineToPathSettings(UniqueId uniqueId)
        {
            return GetSettingsFromId(uniqueId, _racingLineToPathSettings);
        }

        public VehicleAiSteeringControlPidSettings GetSteeringControlPidSettings(UniqueId uniqueId)
        {
            return GetSettingsFromId(uniqueId, _steeringControlPidSettings);
        }

        /// <summary>
        /// Reads the list through _fsmSettingsContainer, so that field must be non-null. It is set
        /// to a new instance by default but can be replaced when data is loaded.
        /// </summary>
        public VehicleAiStateSettings GetVehicleAiStateSettings(UniqueId uniqueId)
        {
            return GetSettingsFromId(uniqueId, _fsmSettingsContainer.VehicleAiStateSettings);
        }
        
        public VehicleAiFsmStructureSettings GetVehicleAiFsmStructureSettings(UniqueId uniqueId)
        {
            return GetSettingsFromId(uniqueId, _fsmSettingsContainer.VehicleAiFsmStructureSettings);
        }

        /// <summary>
        /// Linear scan that compares ids with Equals and returns the first match. With duplicate
        /// ids, the entry earlier in the list wins. Returns null when nothing matches or the list
        /// is empty. A null list or a null element throws a NullReferenceException.
        /// </summary>
        public static T GetSettingsFromId<T>(UniqueId uniqueId, List<T> settings) where T : class, IUnique
        {
            foreach (T settings1 in settings)
            {
                if (settings1.UniqueId.Equals(uniqueId))
                {
                    return settings1;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Acts as the catalog's database registrar. It has no blob logic of its own and hands both
    /// operations to the configuration description held in its data.
    /// </summary>
    public class VehicleAiSettingsCatalog : IConfigurationBuildableCatalog<VehicleAiSettingsCatalog, VehicleAiSettingsCatalogData, VehicleAiSettingsDescription, VehicleAiSettingsConfigurationDescription>, IBlobAssetDatabaseRegistrar
    {
        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            // The null-conditional call below means a catalog without a configuration neither adds
            // nor removes anything.
            VehicleAiSettingsConfigurationDescription configuration = Data.Configuration;

            configuration?.RegisterToDatabase(blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            VehicleAiSettingsConfigurationDescription configuration = Data.Configuration;

            configuration?.UnregisterFromDatabase(blobAssetDatabase);
        }
    }

    public class VehicleAiSettingsCatalogData : IConfigurationDatabaseData<VehicleAiSettingsDescription, VehicleAiSettingsConfigurationDescription, VehicleAiSettingsCatalog>
    {
    }

    /// <summary>
    /// Top-level AI configuration. It holds the id of the default preset, linked to a
    /// VehicleAiSettingsDescription and starting as UniqueId.Invalid, along with the container
    /// whose contents are registered as blobs.
    /// </summary>
    public class VehicleAiSettingsConfigurationDescription : IDescription
    {
        public UniqueId DefaultAiSettingsPreset => _defaultAiSettingsPreset;
        public VehicleAiSettingsContainer AiSettingsContainer => _aiSettingsContainer;

        [DtdSerializeField]
        [UniqueIdLinkerAttribute(typeof(VehicleAiSettingsDescription))]
        private UniqueId _defaultAiSettingsPreset = UniqueId.Invalid;

        [DtdSerializeField]
        private VehicleAiSettingsContainer _aiSettingsContainer = new VehicleAiSettingsContainer();

        /// <summary>
        /// Stage order: the six per-category lists, then path-following settings, then states, then
        /// FSM structures. The structure step builds each blobifiable from one structure entry plus
        /// the full state list.
        /// </summary>
        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            // 1 - Subtype blobifiables
            BlobifiableHelpers.TryAdd<VehicleAiAvoidanceSettings, AiAvoidanceSettingsBlob>(AiSettingsContainer.AvoidanceSettings, blobAssetDatabase);
            BlobifiableHelpers.TryAdd<VehicleAiExtrapolationSettings, AiExtrapolationSettingsBlob>(AiSettingsContainer.ExtrapolationSettings, blobAssetDatabase);
            BlobifiableHelpers.TryAdd<VehicleAiHeatmapSettings, AiHeatmapSettingsBlob>(AiSettingsContainer.HeatmapSettings, blobAssetDatabase);
            BlobifiableHelpers.TryAdd<VehicleAiRoutePlanificationSettings, AiRoutePlanificationParametersBlob>(AiSettingsContainer.RoutePlanificationSettings, blobAssetDatabase);
            BlobifiableHelpers.TryAdd<VehicleAiRacingLineToPathSettings, RacingLineToPathParametersBlob>(AiSettingsContainer.RacingLineToPathSettings, blobAssetDatabase);
            // Each call registers every element of one list under one blob type, with both the
            // element type and the blob type given explicitly.
            BlobifiableHelpers.TryAdd<VehicleAiSteeringControlPidSettings, PidSettingsBlob>(AiSettingsContainer.SteeringControlPidSettings, blobAssetDatabase);

            // 2 - Path following settings
            foreach (var pathFollowingSetting in AiSettingsContainer.PathFollowingSettings)
            {
                // Each path-following entry is passed six times with a different blob type. One
                // object therefore yields six separate blobs, one for each of these types.
                BlobifiableHelpers.TryAdd<DrivingSettingsBlob>(pathFollowingSetting, blobAssetDatabase);
                BlobifiableHelpers.TryAdd<SteeringTargetSettingsBlob>(pathFollowingSetting, blobAssetDatabase);
                BlobifiableHelpers.TryAdd<SteeringAngleComputationSettingsBlob>(pathFollowingSetting, blobAssetDatabase);
                BlobifiableHelpers.TryAdd<ControlsSettingsBlob>(pathFollowingSetting, blobAssetDatabase);
                BlobifiableHelpers.TryAdd<GripSafetySettingsBlob>(pathFollowingSetting, blobAssetDatabase);
                BlobifiableHelpers.TryAdd<AnimationCurveBlob>(pathFollowingSetting, blobAssetDatabase);
            }
            
            // 3 - States and FSM
            var fsmSettingsContainers = AiSettingsContainer.FsmSettingsContainer;
            {
                int count = fsmSettingsContainers.VehicleAiStateSettings.Count;
                for (int i = 0; i < count; i++)
                {
                    var stateSettings = fsmSettingsContainers.VehicleAiStateSettings[i];
                    // The key comes from GetBlobifiableInfo, while the content comes from a
                    // separate object returned by CreateBlobifiable. A new blobifiable is created
                    // for every state on every registration pass.
                    BlobifiableInfo info = stateSettings.GetBlobifiableInfo();

                    IBlobifiable blobifiable = stateSettings.CreateBlobifiable();
                    
                    BlobifiableHelpers.TryAdd(info, blobifiable, blobAssetDatabase);
                }
            }
            {
                // Runs after the state loop. Each structure entry is wrapped together with the
                // state list, so states referenced by a structure should be present in
                // VehicleAiStateSettings.
                int count = fsmSettingsContainers.VehicleAiFsmStructureSettings.Count;
                for (int i = 0; i < count; i++)
                {
                    // Creates a new VehicleAiFsmStructureSettingsBlobifiable per structure entry.
                    // Only this wrapper is passed on, and its AiFsmTransitionsBlob is the blob
                    // type added.
                    BlobifiableHelpers.TryAdd<AiFsmTransitionsBlob>(new VehicleAiFsmStructureSettingsBlobifiable(fsmSettingsContainers.VehicleAiFsmStructureSettings[i], fsmSettingsContainers.VehicleAiStateSettings), blobAssetDatabase);
                }
            }
        }

        /// <summary>
        /// Mirrors RegisterToDatabase: the same lists, blob types and stage order. Each count is
        /// read once before its loop, so a list must not shrink while removal runs or the indexer
        /// throws.
        /// </summary>
        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            // 1 - Subtype blobifiables
            int avoidanceSettingsCount = AiSettingsContainer.AvoidanceSettings.Count;
            for (int i = 0; i < avoidanceSettingsCount; i++)
            {
                BlobifiableHelpers.TryRemove<AiAvoidanceSettingsBlob>(AiSettingsContainer.AvoidanceSettings[i], blobAssetDatabase);
            }

            int extrapolationSettingsCount = AiSettingsContainer.ExtrapolationSettings.Count;
            for (int i = 0; i < extrapolationSettingsCount; i++)
            {
                BlobifiableHelpers.TryRemove<AiExtrapolationSettingsBlob>(AiSettingsContainer.ExtrapolationSettings[i], blobAssetDatabase);
            }

            int heatmapSettingsCount = AiSettingsContainer.HeatmapSettings.Count;
            for (int i = 0; i < heatmapSettingsCount; i++)
            {
                BlobifiableHelpers.TryRemove<AiHeatmapSettingsBlob>(AiSettingsContainer.HeatmapSettings[i], blobAssetDatabase);
            }

            int routePlanificationSettingsCount = AiSettingsContainer.RoutePlanificationSettings.Count;
            for (int i = 0; i < routePlanificationSettingsCount; i++)
            {
                BlobifiableHelpers.TryRemove<AiRoutePlanificationParametersBlob>(AiSettingsContainer.RoutePlanificationSettings[i], blobAssetDatabase);
            }

            int racingLineToPathSettingsCount = AiSettingsContainer.RacingLineToPathSettings.Count;
            for (int i = 0; i < racingLineToPathSettingsCount; i++)
            {
                BlobifiableHelpers.TryRemove<RacingLineToPathParametersBlob>(AiSettingsContainer.RacingLineToPathSettings[i], blobAssetDatabase);
            }

            int steeringControlPidSettings = AiSettingsContainer.SteeringControlPidSettings.Count;
            for (int i = 0; i < steeringControlPidSettings; i++)
            {
                BlobifiableHelpers.TryRemove<PidSettingsBlob>(AiSettingsContainer.SteeringControlPidSettings[i], blobAssetDatabase);
            }

            // 2 - Path following settings
            int pathFollowingSettings = AiSettingsContainer.PathFollowingSettings.Count;
            for (int i = 0; i < pathFollowingSettings; i++)
            {
                VehicleAiPathFollowingSettings pathFollowingSetting = AiSettingsContainer.PathFollowingSettings[i];
                // Removes the same six blob types that registration adds for each path-following
                // entry, keyed by the same object.
                BlobifiableHelpers.TryRemove<DrivingSettingsBlob>(pathFollowingSetting, blobAssetDatabase);
                BlobifiableHelpers.TryRemove<SteeringTargetSettingsBlob>(pathFollowingSetting, blobAssetDatabase);
                BlobifiableHelpers.TryRemove<SteeringAngleComputationSettingsBlob>(pathFollowingSetting, blobAssetDatabase);
                BlobifiableHelpers.TryRemove<ControlsSettingsBlob>(pathFollowingSetting, blobAssetDatabase);
                BlobifiableHelpers.TryRemove<GripSafetySettingsBlob>(pathFollowingSetting, blobAssetDatabase);
                BlobifiableHelpers.TryRemove<AnimationCurveBlob>(pathFollowingSetting, blobAssetDatabase);
            }
            
            // 3 - States and FSM
            var fsmSettingsContainers = AiSettingsContainer.FsmSettingsContainer;
            {
                int count = fsmSettingsContainers.VehicleAiStateSettings.Count;
                for (int i = 0; i < count; i++)
                {
                    VehicleAiStateSettings stateSettings = fsmSettingsContainers.VehicleAiStateSettings[i];
                    BlobifiableInfo info = stateSettings.GetBlobifiableInfo();
                    // Removal needs only the key from GetBlobifiableInfo, so no blobifiable is
                    // created here, unlike registration.
                    BlobifiableHelpers.TryRemove(info, blobAssetDatabase);
                }
            }

            {
                int count = fsmSettingsContainers.VehicleAiFsmStructureSettings.Count;
                for (int i = 0; i < count; i++)
                {
                    // Builds the same wrapper as registration, from one structure entry and the
                    // full state list, to identify the AiFsmTransitionsBlob to remove.
                    BlobifiableHelpers.TryRemove<AiFsmTransitionsBlob>(new VehicleAiFsmStructureSettingsBlobifiable(fsmSettingsContainers.VehicleAiFsmStructureSettings[i], fsmSettingsContainers.VehicleAiStateSettings), blobAssetDatabase);
                }
            }
        }
    }

    /// <summary>
    /// A named, serialized AI settings preset. Its type is the one targeted by
    /// DefaultAiSettingsPreset's UniqueIdLinkerAttribute.
    /// </summary>
    public class VehicleAiSettingsDescription : IDescription
    {
        public string Name => _name;
        public VehicleAiSettingsPreset AiSettingsPreset => _aiSettingsPreset;

        [DtdSerializeField]
        private string _name = "Ai Settings Preset";

        [DtdSerializeField]
        private VehicleAiSettingsPreset _aiSettingsPreset = new VehicleAiSettingsPreset();
    }
}
