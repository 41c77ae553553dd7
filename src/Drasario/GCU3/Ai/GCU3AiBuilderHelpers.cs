/*
 * Builds the creation parameters for a racer's AI from the settings catalogs, and provides helpers
 * that turn those parameters into ECS components on AI entities. GetAiBehaviourCreationParameters
 * picks preset ids, falling back to catalog defaults when none is set. It looks up the two preset
 * descriptions once and passes them to the private Create* builders, then packs their results into
 * one GCU3AiCreationParameters. The public Add* helpers take those parameter structs later and
 * record components through an EntityCommandBuffer, so nothing changes on an entity until that
 * buffer is played back. Settings blobs are fetched from BlobAssetManager by int id, and the
 * component that holds a blob is added only when the lookup succeeds.
 */
using System;
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.DOTS;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.GCU3.Ai.DOTS;
using Drasario.GCU3.Catalogs;
using Drasario.Racing.Ai.DOTS;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Catalogs.Ai;
using Drasario.Racing.Racer;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.GCU3.Ai {
    using RacingLine = Drasario.RacingLine;
    using Dynamics = Drasario.Vehicle.Dynamics;

  public static class GCU3AiBuilderHelpers {
    /// <summary>
    /// Returns null, after logging an error, when the racer has no vehicle actor, no dynamics
    /// module or no dynamics, because the null-conditional chain stops at the first missing link.
    /// Otherwise it picks preset ids first, then builds each parameter group from the chosen
    /// descriptions, so every builder sees the same presets.
    /// </summary>
    public static IAiCreationParameters GetAiBehaviourCreationParameters(IRacer racer, UniqueId aiSettingsPresetId = default, UniqueId gcu3AiSettingsPresetId = default) {
      var dynamics = racer.VehicleActor?.DynamicsModule?.Dynamics;
      if (dynamics != null) {
        var creationSettings = racer.Data.RacerCreationData.RacerAiCreationSettings;
        var vehicleAiSettingsCatalog = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<VehicleAiSettingsCatalog>();
        var gcu3AiSettingsCatalog = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<GCU3AiSettingsCatalog>();
        var defaultVehicleAiSettingsPresetId = vehicleAiSettingsCatalog.Data.Configuration.DefaultAiSettingsPreset;
        // If our racer does not have an AI settings preset specified...
        if (creationSettings.AiSettingsPresetId == UniqueId.Invalid && aiSettingsPresetId != UniqueId.Invalid) {
          creationSettings.AiSettingsPresetId = aiSettingsPresetId;
        }
        // If parameter is not specified either...
        else if (creationSettings.AiSettingsPresetId == UniqueId.Invalid && aiSettingsPresetId == UniqueId.Invalid) {
          creationSettings.AiSettingsPresetId = defaultVehicleAiSettingsPresetId;
        }
        var vehicleSkillsCatalog = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<VehicleAiSkillsCatalog>();
        // If our racer does not have an skillProfile specified, we fill the settings with the default one.
        if (creationSettings.AiSkillProfileSettings.skillProfileId == 0) {
          var skillsConfiguration = vehicleSkillsCatalog.Data.Configuration;
          var defaultSkillProfileId = skillsConfiguration.DefaultSkillProfileId;
          creationSettings.AiSkillProfileSettings.skillProfileId = (int)defaultSkillProfileId;
        }
        // The GCU3 preset has no per-racer field, so only the argument or the catalog default can
        // supply it.
        if (gcu3AiSettingsPresetId == UniqueId.Invalid) {
          var gcu3AiSettingsConfiguration = gcu3AiSettingsCatalog.Data.Configuration;
          gcu3AiSettingsPresetId = gcu3AiSettingsConfiguration.DefaultAiSettings;
        }

        // Both descriptions are resolved once and shared by the builders below, so the behaviour
        // and settings parameters always come from the same pair of presets.
        var vehicleAiSettingsDescription = vehicleAiSettingsCatalog.GetDescription(creationSettings.AiSettingsPresetId);
        var gcu3AiSettingsDescription = gcu3AiSettingsCatalog.GetDescription(gcu3AiSettingsPresetId);
        var behaviourCreationParameters = CreateAiBehaviourCreationParameters(creationSettings, vehicleAiSettingsDescription, gcu3AiSettingsDescription, dynamics);
        var skillCreationParameters = CreateAiSkillCreationParameters(creationSettings, vehicleSkillsCatalog);
        var defaultFsmCreationParameters = CreateDefaultAiFsmCreationParameters(vehicleAiSettingsDescription, vehicleAiSettingsCatalog);
        var settingsCreationParameters = CreateAiSettingsCreationParameters(vehicleAiSettingsDescription, gcu3AiSettingsDescription);
        var racingLineCreationParameters = CreateRacingLineCreationParameters(vehicleAiSettingsDescription);
        var pathCreationParameters = CreatePathCreationParameters(vehicleAiSettingsDescription);
        // Creates two new native motion blob assets on every call (see
        // CreateMotionCreationParameters). AddMotionComponents later rejects them if either one is
        // empty.
        var motionCreationParameters = CreateMotionCreationParameters(dynamics);
        // The AI parameters are keyed to the ECS entity that the vehicle dynamics already owns,
        // not to a new entity.
        return new GCU3AiCreationParameters(dynamics.EntityECS, defaultFsmCreationParameters,
          behaviourCreationParameters,
          skillCreationParameters,
          motionCreationParameters,
          settingsCreationParameters,
          racingLineCreationParameters,
          pathCreationParameters
          );
      }

      IDrasarioLogger.LogError<GCU3Tags.AI>(nameof(GCU3AiBuilderHelpers), "Could not find dynamics for racer : " + racer.Id);
      return null;
    }

    /// <summary>
    /// Walks the state definitions of the preset's FSM structure and sorts each one into one of
    /// four slots by the runtime type of its state settings data. A type matching none of the four
    /// is skipped. If two definitions share a type, the later one overwrites the earlier. A slot
    /// with no match keeps its default value, with StateId 0. The default pseudo-state comes from
    /// the definition at DefaultStateIndex, so that index must point inside StateDefinitions.
    /// </summary>
    private static DefaultAiFsmCreationParameters CreateDefaultAiFsmCreationParameters(VehicleAiSettingsDescription aiSettingsDescription,
    VehicleAiSettingsCatalog aiSettingsCatalog) {
      var aiSettingsContainer = aiSettingsCatalog.Data.Configuration.AiSettingsContainer;
      var aiSettingsPreset = aiSettingsDescription.AiSettingsPreset;
      AiStateCreationSettings assistanceStateCreationSettings = default;
      AiStateCreationSettings gridStateCreationSettings = default;
      AiStateCreationSettings normalStateCreationSettings = default;
      AiStateCreationSettings overtakingStateCreationSettings = default;
      var fsmStructureSettingsUID = aiSettingsPreset.VehicleAiFsmStructureSettingsUID;
      var fsmStructureSettings = aiSettingsContainer.GetVehicleAiFsmStructureSettings(fsmStructureSettingsUID);
      var stateDefinitionsCount = fsmStructureSettings.Data.StateDefinitions.Count;

      // Each match stores the settings UID cast to int as StateId, plus the FSM pseudo-state id
      // that the settings data reports.
      for (var i = 0; i < stateDefinitionsCount; i++) {
        var stateSettingsUID = fsmStructureSettings.Data.StateDefinitions[i].StateSettingsId;
        var stateSettings = aiSettingsContainer.GetVehicleAiStateSettings(stateSettingsUID).Data;
        if (stateSettings is NormalStateSettingsData) {
          normalStateCreationSettings = new AiStateCreationSettings(){StateId = (int)stateSettingsUID,
            PseudoStateId = stateSettings.GetPseudoStateFsmId()};
        }
        else if (stateSettings is OvertakingStateSettingsData) {
          overtakingStateCreationSettings = new AiStateCreationSettings(){StateId = (int)stateSettingsUID,
            PseudoStateId = stateSettings.GetPseudoStateFsmId()};
        }
        else if (stateSettings is GridStartStateSettingsData) {
          gridStateCreationSettings = new AiStateCreationSettings(){StateId = (int)stateSettingsUID,
            PseudoStateId = stateSettings.GetPseudoStateFsmId()};
        }
        else if (stateSettings is AssistanceStateSettingsData) {
          assistanceStateCreationSettings = new AiStateCreationSettings(){StateId = (int)stateSettingsUID,
            PseudoStateId = stateSettings.GetPseudoStateFsmId()};
        }
      }

      // The default state is resolved again through the container, not taken from the slots above,
      // so it works even when its type is not one of the four.
      var defaultStateId = fsmStructureSettings.Data.StateDefinitions[fsmStructureSettings.Data.DefaultStateIndex].StateSettingsId;
      var defaultStateSettings = aiSettingsContainer.GetVehicleAiStateSettings(defaultStateId).Data;
      var defaultPseudoStateId = defaultStateSettings.GetPseudoStateFsmId();
      return new DefaultAiFsmCreationParameters(){AssistanceState = assistanceStateCreationSettings,
        DefaultPseudoStateId = defaultPseudoStateId,
        FsmStructureId = (int)fsmStructureSettingsUID,
        GridState = gridStateCreationSettings, NormalState = normalStateCreationSettings,
        OvertakingState = overtakingStateCreationSettings};
    }

    /// <summary>
    /// Copies the profile id and global skill level straight from the racer settings. Only the pace
    /// id needs a catalog lookup, which depends on the profile id having been filled in by
    /// GetAiBehaviourCreationParameters.
    /// </summary>
    private static AiSkillCreationParameters CreateAiSkillCreationParameters(RacerAiCreationSettings racerAiCreationSettings,
      VehicleAiSkillsCatalog aiSkillsCatalog) {
      var skillProfile = aiSkillsCatalog.Data.GetAiSkillsProfile((UniqueId)racerAiCreationSettings.AiSkillProfileSettings.skillProfileId);
      return new AiSkillCreationParameters(){SkillPaceId = (int)skillProfile.SkillPaceId,
        SkillProfileId = racerAiCreationSettings.AiSkillProfileSettings.skillProfileId,
        SkillsGlobalLevel = racerAiCreationSettings.AiSkillProfileSettings.skillsGlobalLevel};
    }

    /// <summary>
    /// Most ids come from the vehicle preset, and only the overtaking id comes from the GCU3
    /// preset. IsPlayer mirrors dynamics.IsHero. Several fields take the same
    /// PathFollowingSettingsUID, and the Add* helpers use that one id to look up blobs of different
    /// types.
    /// </summary>
    private static AiBehaviourCreationParameters CreateAiBehaviourCreationParameters(RacerAiCreationSettings racerAiCreationSettings,
       VehicleAiSettingsDescription aiSettingsDescription,
       GCU3AiSettingsDescription gcu3AiSettingsDescription,
       Dynamics dynamics) {
      var vehicleAiSettingsPreset = aiSettingsDescription.AiSettingsPreset;
      var gcu3aiSettingsPreset = gcu3AiSettingsDescription.AiSettingsPreset;
      return new AiBehaviourCreationParameters(){IsAvoidingOpponents = racerAiCreationSettings.IsAiAvoidingOpponents,
        IsPlayer = dynamics.IsHero,
        AvoidanceSettingsId = (int)vehicleAiSettingsPreset.AvoidanceSettingsUID,
        ControlsSettingsId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID,
        ExtrapolationSettingsId = (int)vehicleAiSettingsPreset.ExtrapolationSettingsUID,
        GripSafetySettingsId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID,
        HeatmapSettingsId = (int)vehicleAiSettingsPreset.HeatmapSettingsUID,
        OvertakingSettingsId = (int)gcu3aiSettingsPreset.AiOvertakingSettingsUid,
        RacingLineToPathParametersId = (int)vehicleAiSettingsPreset.RacingLineToPathSettingsUID,
        SteeringAngleComputationSettingsId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID,
        SteeringPidSettingsId = (int)vehicleAiSettingsPreset.VehicleAiSteeringControlPidSettingsUID,
        RoutePlanificationSettingsId = (int)vehicleAiSettingsPreset.RoutePlanificationSettingsUID,
        SteeringTargetDistanceFromCurvatureRadiusCurveId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID,
        SteeringTargetSettingsId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID,
        DrivingSettingsId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID};
    }

    /// <summary>
    /// Both blobs come from the same linear motion container but with different level coefficients:
    /// one uses the vehicle's overall LevelCoefficient, the other the coefficient for the braking
    /// level types.
    /// </summary>
    private static MotionCreationParameters CreateMotionCreationParameters(Dynamics dynamics) {
      MotionCreationParameters settings = default;
      var dynamicsData = dynamics.DynamicsData;
      var globalLevelMotionDataBlobAssetReference = dynamicsData.LinearMotionParamsDataContainer.CreateNativeMotionDataBlobAsset(dynamics.LevelCoefficient);
      var brakingLevelMotionDataBlobAssetReference = dynamicsData.LinearMotionParamsDataContainer.CreateNativeMotionDataBlobAsset(dynamics.GetSpecificLevelCoefficient(LevelingBrakingModel.LevelTypes));
      settings.BrakingLevelMotionDataBlobReference = brakingLevelMotionDataBlobAssetReference;
      settings.GlobalLevelmotionDataBlobReference = globalLevelMotionDataBlobAssetReference;
      return settings;
    }

    /// <summary>
    /// Unlike CreateAiBehaviourCreationParameters, this builder takes the heatmap and route
    /// planification ids from the GCU3 preset. AddHeatmapComponents and AddAiSettingsComponents
    /// read these values. The two heatmap influencer fields are set to one fixed constant instead
    /// of a preset value.
    /// </summary>
    private static AiSettingsCreationParameters CreateAiSettingsCreationParameters(VehicleAiSettingsDescription aiSettingsDescription, GCU3AiSettingsDescription gcu3AiSettingsDescription) {
      var vehicleAiSettingsPreset = aiSettingsDescription.AiSettingsPreset;
      var gcu3aiSettingsPreset = gcu3AiSettingsDescription.AiSettingsPreset;
      return new AiSettingsCreationParameters(){
        AvoidanceSettingsId = (int)vehicleAiSettingsPreset.AvoidanceSettingsUID,
        HeatmapInfluencerId = 320921,
        HeatmapInfluencerImpactBasedDistance = 320921,
        ControlsSettingsId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID,
        ExtrapolationSettingsId = (int)vehicleAiSettingsPreset.ExtrapolationSettingsUID,
        GripSafetySettingsId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID,
        HeatmapSettingsId = (int)gcu3aiSettingsPreset.HeatmapSettingsSettingsUid,
        RoutePlanificationSettingsId = (int)gcu3aiSettingsPreset.AiRoutePlanificationSettingsUid,
        SteeringAngleComputationSettingsId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID,
        SteeringPidSettingsId = (int)vehicleAiSettingsPreset.VehicleAiSteeringControlPidSettingsUID,
        SteeringTargetDistanceFromCurvatureRadiusCurveId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID,
        SteeringTargetSettingsId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID
      };
    }

    /// <summary>
    /// Only the racing-line-to-path id is carried over, and AddRacingLineComponents uses it for its
    /// optional blob container.
    /// </summary>
    private static RacingLineCreationParameters CreateRacingLineCreationParameters(VehicleAiSettingsDescription aiSettingsDescription) {
      var vehicleAiSettingsPreset = aiSettingsDescription.AiSettingsPreset;
      return new RacingLineCreationParameters(){RacingLineToPathParametersId = (int)vehicleAiSettingsPreset.RacingLineToPathSettingsUID
      };
    }

    /// <summary>
    /// The driving settings id is the preset's PathFollowingSettingsUID, which AddPathComponents
    /// uses to look up a DrivingSettingsBlob.
    /// </summary>
    private static PathCreationParameters CreatePathCreationParameters(VehicleAiSettingsDescription aiSettingsDescription) {
      var vehicleAiSettingsPreset = aiSettingsDescription.AiSettingsPreset;
      return new PathCreationParameters(){DrivingSettingsId = (int)vehicleAiSettingsPreset.PathFollowingSettingsUID
      };
    }
    /// <summary>
    /// Records one opponent-data entity for each ordered pair of different behaviours, so n ids
    /// give n*(n-1) entities. For example, 3 ids give 6, and A→B and B→A are separate entities.
    /// Zero or one id gives none. Every id in the list must be a key in the dictionary, or the
    /// indexer throws. An owner whose parameters do not implement
    /// IAiBehaviourCreationParametersProvider gets no entities at all.
    /// </summary>
    public static void CreateAiOpponentDataEntities(AiBehaviourFactory factory, EntityCommandBuffer entityCommandBuffer, NativeList<AiBehaviourId> aiBehaviourIds, Dictionary<AiBehaviourId, IAiCreationParameters> aiBehaviourIdToCreationParameters, bool isOwnerOpponentAi = false) {
      int aiBehavioursCount = aiBehaviourIds.Length;
      for (int i = 0; i < aiBehavioursCount; i++) {
        AiBehaviourId ownerAiBehaviourId = aiBehaviourIds[i];
        for (int j = 0; j < aiBehavioursCount; j++) {
          if (j == i) {
            continue;
          }
          AiBehaviourId targetAiBehaviourId = aiBehaviourIds[j];
          // The owner's parameters are looked up again for each target. They decide the avoidance
          // settings id, and the target's parameters decide only the traffic flag.
          var creationParameters = aiBehaviourIdToCreationParameters[ownerAiBehaviourId];
          // We want to know if the entity is TrafficAi or OpponentAi
          bool isTarget = aiBehaviourIdToCreationParameters[targetAiBehaviourId] is ITrafficIAiBehaviourCreationParametersProvider;
          // isOwnerOpponentAi is one flag for the whole call, so it applies to every owner in the
          // list alike.
          var behaviourCreationParametersProvider = creationParameters as IAiBehaviourCreationParametersProvider;
          if (behaviourCreationParametersProvider != null) {
            var behaviourCreationParameters = behaviourCreationParametersProvider.BehaviourCreationParameters;
            CreateAiOpponentDataEntity(factory, entityCommandBuffer, ownerAiBehaviourId, targetAiBehaviourId, behaviourCreationParameters.AvoidanceSettingsId,isOwnerOpponentAi, isTarget);
        
          }
        }
      }
    }
    /// <summary>
    /// The owner id goes in a shared component, so Unity groups entities with the same owner into
    /// the same chunks. The target id is a normal component. The data, avoidance and racing-line
    /// components start at their defaults, and later systems fill them in.
    /// </summary>
    private static void CreateAiOpponentDataEntity(AiBehaviourFactory factory, EntityCommandBuffer entityCommandBuffer, AiBehaviourId ownerId, AiBehaviourId targetId, int avoidanceSettingsId, bool isOwnerOpponentAi, bool isTargetTrafficAi) {
      var aiOpponentDataEntity = entityCommandBuffer.CreateEntity();
      entityCommandBuffer.AddSharedComponent(aiOpponentDataEntity, new AiOpponentDataOwnerId{value = ownerId});
      entityCommandBuffer.AddComponent(aiOpponentDataEntity, new AiOpponentDataTargetId{value = targetId});

      entityCommandBuffer.AddComponent<ActivateTag>(aiOpponentDataEntity);
      entityCommandBuffer.AddComponent<AiOpponentData>(aiOpponentDataEntity);
      entityCommandBuffer.AddComponent<AiOpponentAvoidanceData>(aiOpponentDataEntity);
      entityCommandBuffer.AddComponent<AiOpponentRacingLineData>(aiOpponentDataEntity);
      entityCommandBuffer.AddComponent<AiOpponentAvoidanceRacingLineData>(aiOpponentDataEntity);
      // At most one tag is added. A traffic target wins over the owner flag, so a pair with a
      // traffic target never gets OpponentAiTag.
      if(isTargetTrafficAi) {
        // Lower priority for AiOpponent for this opponentdata target
        entityCommandBuffer.AddComponent<TrafficAiTag>(aiOpponentDataEntity);
      } else if(isOwnerOpponentAi) {
        // Lower priority for AiOpponent for this opponentdata owner
        entityCommandBuffer.AddComponent<OpponentAiTag>(aiOpponentDataEntity);
      }

      // Trail stuff
      if (BaseSceneSingleton<BlobAssetManager>.Instance.TryGetBlobAssetReference<AiAvoidanceSettingsBlob>(avoidanceSettingsId, out var avoidanceSettingsBlob)) {
        // The blob container, the CLR data and the distance buffer are added only when the owner's
        // avoidance blob is found. Otherwise the entity has none of these three.
        entityCommandBuffer.AddComponent(aiOpponentDataEntity, new AiAvoidanceSettingsBlobContainer{blobReference = avoidanceSettingsBlob});
        var clrTimeStep = avoidanceSettingsBlob.Value.clrSamplingPeriod;
        // The AI initialization group's delta time and the blob's sampling period go to the
        // AiOpponentClrData constructor, which derives clrDistancesCount from them.
        var deltaTime = factory.World.GetExistingSystemManaged<AiSystemGroup>().GetSystemGroupDeltaTime<AiInitializationSystemGroup>();
        
        var aiOpponentClrData = new AiOpponentClrData(deltaTime, clrTimeStep);
        entityCommandBuffer.AddComponent(aiOpponentDataEntity, aiOpponentClrData);
        // Capacity is set first so the adds below do not reallocate. The buffer is then filled
        // with default entries, so its length, and not only its capacity, equals clrDistancesCount
        // from the start.
        var bufferCLr = entityCommandBuffer.AddBuffer<AiOpponentClrDistance>(aiOpponentDataEntity);
        bufferCLr.Capacity = aiOpponentClrData.clrDistancesCount;
        for (int i = 0; i < aiOpponentClrData.clrDistancesCount; i++) {
          bufferCLr.Add(default(AiOpponentClrDistance));
        }
      }
    }
    #region Components creation
    /// <summary>
    /// Every AI gets the lateral deviation strategy, and only players get the assistance
    /// components. The overtaking components depend on finding the blob, and the Revv data depends
    /// on catalog lookups, so either one may be missing.
    /// </summary>
    public static void AddAiBehaviourComponents(EntityCommandBuffer entityCommandBuffer,  in Entity aiEntity, in AiBehaviourCreationParameters creationParameters, bool isOpponentAi = false) {
      var isPlayer = creationParameters.IsPlayer;
      if (isPlayer) {
        // Player AI assistance ratio component
        entityCommandBuffer.AddComponent(aiEntity, new AiAssistanceRatios{throttleAssistanceRatio = 0.000f, brakingAssistanceRatio = 0.10f, steeringAssistanceRatio = 0.10f});
        entityCommandBuffer.AddComponent(aiEntity, new AiAssistanceRatiosMultipliers());
        entityCommandBuffer.AddComponent(aiEntity, new AiAssistedPlayerInputs());
        entityCommandBuffer.AddComponent(aiEntity, new LateralDeviationComputionStrategyContainer{value = LateralDeviationComputationStrategy.PointToCurvilienar});
      }
      else {
        entityCommandBuffer.AddComponent(aiEntity, new LateralDeviationComputionStrategyContainer{value = LateralDeviationComputationStrategy.PointToCurvilienar});
      }
      // Overtaking settings
      if(BaseSceneSingleton<BlobAssetManager>.Instance.TryGetBlobAssetReference<AiOvertakingSettingsBlob>(creationParameters.OvertakingSettingsId, out var overtakingSettingsBlob)) {
        AiOvertakingHelpers.AddOvertakingComponentsToEntity(entityCommandBuffer, aiEntity, overtakingSettingsBlob, isOpponentAi);
      }
      // AI inputs take priority only for non-player entities, while for the player the assisted
      // inputs apply.
      entityCommandBuffer.AddComponent(aiEntity, new AiInputsPriority{areAiInputsPrioritary = !isPlayer});
      // GCU3 Add follow speed components
      // GCU3 follow speed is not fully implemented yet, so we disable it by default
      entityCommandBuffer.AddComponent(aiEntity, new AiFollowSpeedComponentData(false));
      // Copies the racer's avoid-opponents choice, which CreateAiBehaviourCreationParameters took
      // from IsAiAvoidingOpponents.
      entityCommandBuffer.AddComponent(aiEntity, new AvoidOpponents{enabled = creationParameters.IsAvoidingOpponents});
      // Called last, and it may add nothing (see AddRevvComponentData).
      AddRevvComponentData(entityCommandBuffer, in aiEntity);
    }
    /// <summary>
    /// Returns without adding anything, and without logging, when there is no DatabaseManager
    /// instance, no Revv catalog or no description for the fixed id. The description itself records
    /// its components into the buffer.
    /// </summary>
    static void AddRevvComponentData(EntityCommandBuffer entityCommandBuffer, in Entity aiEntity) {
      if(!DatabaseManager.HasInstance) {
        return; // Not sure this should happen
      }
      var revvCatalog = DatabaseManager.Instance.GetCatalog<AiRevvCatalog>();
      if(revvCatalog == null) {
        return; // Not sure this should happens
      }
      var revvDescription = revvCatalog.GetDescription((UniqueId)334003);
      if(revvDescription == null) {
        return; // skip if revvDescription could not be found
      }
      revvDescription.AddComponentData(entityCommandBuffer, in aiEntity);
    }

    /// <summary>
    /// Validation runs before any command is recorded, so a failed check throws ArgumentException
    /// and leaves nothing half-added to the entity.
    /// </summary>
    public static void AddMotionComponents(EntityCommandBuffer entityCommandBuffer, in Entity aiEntity, in MotionCreationParameters motionParameters) {
      if(!IsMotionParametersValid(in motionParameters)) {
        throw new ArgumentException("Motion data used to initialized IAs is not valid. Regenerate them in the Vehicle Physics Catalog.");
      }
      // Each blob reference is wrapped in its own NativeMotionData, and both go into one
      // MotionDataContainer.
      NativeMotionData nativeMotionDataGlobalLevel = default;
      nativeMotionDataGlobalLevel.SetMotionDataBlobAssetRef(motionParameters.GlobalLevelmotionDataBlobReference);
      NativeMotionData nativeMotionDataBrakingLevel = default;
      nativeMotionDataBrakingLevel.SetMotionDataBlobAssetRef(motionParameters.BrakingLevelMotionDataBlobReference);
      entityCommandBuffer.AddComponent(aiEntity, new MotionDataContainer
        {globalLevelMotionData = nativeMotionDataGlobalLevel,
        brakingLevelMotionData = nativeMotionDataBrakingLevel});
    }


    /// <summary>
    /// Both references must be created and hold at least one motion data entry. Because &amp;&amp;
    /// short-circuits, Value is read only after IsCreated has returned true for that reference.
    /// </summary>
    static bool IsMotionParametersValid(in MotionCreationParameters motionParameters) {
      return  motionParameters.GlobalLevelmotionDataBlobReference.IsCreated &&
              motionParameters.GlobalLevelmotionDataBlobReference.Value.motionDatas.Length > 0 &&
              motionParameters.BrakingLevelMotionDataBlobReference.IsCreated && 
              motionParameters.BrakingLevelMotionDataBlobReference.Value.motionDatas.Length > 0;
    }

    /// <summary>
    /// The path-following components are always added, with a default second argument. The driving
    /// path components are added only if the DrivingSettingsBlob is found for the id.
    /// </summary>
    public static void AddPathComponents(EntityCommandBuffer entityCommandBuffer, in Entity aiEntity, in PathCreationParameters pathParameters, bool shouldClampSteeringToRacingLimits = true) {
      var blobAssetManager = BaseSceneSingleton<BlobAssetManager>.Instance;
      PathFollowingRequests.AddPathFollowingComponentsToEntity(entityCommandBuffer, aiEntity, default, shouldClampSteeringToRacingLimits);
      if(blobAssetManager.TryGetBlobAssetReference<DrivingSettingsBlob>(pathParameters.DrivingSettingsId, out var drivingSettingsBlob)) {
        PathHelpers.AddPathComponentsToEntity(entityCommandBuffer, in aiEntity, drivingSettingsBlob);
      }
    }

    /// <summary>
    /// The racing line buffer and bookkeeping components are always added. Only the blob container
    /// for the path parameters depends on a successful lookup.
    /// </summary>
    public static void AddRacingLineComponents(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo, in RacingLineCreationParameters settingsParameters) {
      var blobAssetManager = BaseSceneSingleton<BlobAssetManager>.Instance;
      var aiEntity = builtAiInfo.AiEntity;

      entityCommandBuffer.AddBuffer<RacingLinePathNodeData>(aiEntity);
      entityCommandBuffer.AddComponent<AiRacingLineRegistration>(aiEntity);
      entityCommandBuffer.AddComponent<AiRacingLineTraveledDistance>(aiEntity);
      entityCommandBuffer.AddComponent<AiRacingLineContainer>(aiEntity);
      // Both route ids start as NULL, so the entity begins with no current or previous route.
      entityCommandBuffer.AddComponent<AiRouteStatus>(aiEntity, new AiRouteStatus{PreviousRouteId = RacingLine.DOTS.RacingLineRouteId.NULL, CurrentRouteId = RacingLine.DOTS.RacingLineRouteId.NULL});

      if(blobAssetManager.TryGetBlobAssetReference<RacingLineToPathParametersBlob>(settingsParameters.RacingLineToPathParametersId, out var racingLineToPathParametersBlobReference)) {
        entityCommandBuffer.AddComponent(aiEntity, new RacingLineToPathParametersBlobContainer{blobReference = racingLineToPathParametersBlobReference});
      }
    }

    /// <summary>
    /// Records the controls, route, steering, grip and avoidance components on the AI entity. The
    /// data components, such as the PID data, steering target and grip coefficient, are always
    /// added. Each blob container is added only when its lookup succeeds, so an unknown id leaves
    /// just that container missing and throws nothing.
    /// </summary>
    public static void AddAiSettingsComponents(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo, in AiSettingsCreationParameters settingsParameters) {
      var blobAssetManager = BaseSceneSingleton<BlobAssetManager>.Instance;
      var aiEntity = builtAiInfo.AiEntity;
      // Controls components are recorded first, through the same BlobAssetManager instance as the
      // rest of this method.
      AddControlsComponents(entityCommandBuffer, in builtAiInfo, in blobAssetManager, settingsParameters.ControlsSettingsId);
      if(blobAssetManager.TryGetBlobAssetReference<AiRoutePlanificationParametersBlob>(settingsParameters.RoutePlanificationSettingsId, out var routePlanificationParametersBlobReference)) {
        entityCommandBuffer.AddComponent(aiEntity, new RoutePlanificationParametersBlobContainer{blobReference = routePlanificationParametersBlobReference});
      }

      // Steering
      entityCommandBuffer.AddComponent<SteeringPidData>(aiEntity);
      entityCommandBuffer.AddComponent<SteeringTargetData>(aiEntity);
      entityCommandBuffer.AddBuffer<SteeringPidErrorHistoryElement>(aiEntity);
      if(blobAssetManager.TryGetBlobAssetReference<PidSettingsBlob>(settingsParameters.SteeringPidSettingsId, out var pidSettingsBlobReference)) {
        entityCommandBuffer.AddComponent(aiEntity, new SteeringPidSettingsBlobContainer{blobReference = pidSettingsBlobReference});
      }
      //SteeringTarget
      if(blobAssetManager.TryGetBlobAssetReference<SteeringTargetSettingsBlob>(settingsParameters.SteeringTargetSettingsId, out var steeringTargetSettingsBlob)) {

        entityCommandBuffer.AddComponent(aiEntity, new SteeringTargetSettingsBlobContainer{blobReference = steeringTargetSettingsBlob});
      }

      if(blobAssetManager.TryGetBlobAssetReference<SteeringAngleComputationSettingsBlob>(settingsParameters.SteeringAngleComputationSettingsId, out var steeringAngleComputationSettingsBlob)) {
        entityCommandBuffer.AddComponent(aiEntity, new SteeringAngleComputationSettingsBlobContainer{blobReference = steeringAngleComputationSettingsBlob});
      }

      // Steering Target From Curvature Radius
      if(blobAssetManager.TryGetBlobAssetReference<AnimationCurveBlob>(settingsParameters.SteeringTargetDistanceFromCurvatureRadiusCurveId, out var steeringTargetDistanceFromCurvatureRadiusCurveBlob)) {
        // The curve is a struct wrapper that starts empty and then points at the found
        // AnimationCurveBlob.
        AnimationCurve speedCurve = default;
        speedCurve.SetAnimationCurveBlobAssetRef(steeringTargetDistanceFromCurvatureRadiusCurveBlob);
        entityCommandBuffer.AddComponent(aiEntity, new SteeringTargetCoefFromCurvatureRadiusCurveContainer{curve = speedCurve});
      }

      // Grip Safety

      entityCommandBuffer.AddComponent(aiEntity, new GripSafetyCoefficient{value = 1f});
      // The grip coefficient starts at 1 whether or not the grip safety blob is found.
      if(blobAssetManager.TryGetBlobAssetReference<GripSafetySettingsBlob>(settingsParameters.GripSafetySettingsId, out var gripSafetySettingsBlob)) {
        entityCommandBuffer.AddComponent(aiEntity, new GripSafetySettingsBlobContainer{blobReference = gripSafetySettingsBlob});
      }
      if(blobAssetManager.TryGetBlobAssetReference<AiAvoidanceSettingsBlob>(settingsParameters.AvoidanceSettingsId, out var avoidanceSettingsBlobReference)) {
        // The lateral and nose-to-tail safety distances are copied out of the avoidance blob into
        // their own component, and the blob container is added next to it.
        entityCommandBuffer.AddComponent(aiEntity,new SafetyDistance {lateralDistance = avoidanceSettingsBlobReference.Value.lateralSafetyDistance,
          noseToTailDistance = avoidanceSettingsBlobReference.Value.noseToTailSafetyDistance});
        entityCommandBuffer.AddComponent(aiEntity, new AiAvoidanceSettingsBlobContainer {blobReference = avoidanceSettingsBlobReference});
      }
      // ClampedVelocityData.NULL is added for every entity, so the clamped velocity starts at that
      // value.
      entityCommandBuffer.AddComponent(aiEntity, ClampedVelocityData.NULL);
    }

    /// <summary>
    /// Adds the throttle, braking and steering positions, driving targets and reaction-time state,
    /// all at default values, plus the reaction-time history buffer. Only the controls settings
    /// blob container depends on the id lookup.
    /// </summary>
    public static void AddControlsComponents(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo, in BlobAssetManager blobAssetManager, int controlsSettingsId) {
      entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new AiThrottlePosition());
      entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new AiBrakingPosition());
      entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new AiSteeringPosition());
      entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new FinalDrivingControlTargets());
      entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new ReactionTimeData());
      entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new PathFollowingDrivingTargets());
      entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new RawPathFollowingPedalsTargets());
      entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new PathFollowingControlTargets());
      entityCommandBuffer.AddBuffer<ReactionTimeHistoryElement>(builtAiInfo.AiEntity);
      if(blobAssetManager.TryGetBlobAssetReference<ControlsSettingsBlob>(controlsSettingsId, out var controlsSettingsBlob)) {
        entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new ControlsSettingsBlobContainer{blobReference = controlsSettingsBlob});
      }
    }

    /// <summary>
    /// When the heatmap settings blob is found, records heatmapCount heatmap entities, each with
    /// overtaking components, and registers them on the AI entity. The array holds entity handles
    /// from the command buffer, which can be used only in commands recorded in that same buffer, as
    /// here. A count of 0 still passes an empty array. If the blob is not found, the AI entity gets
    /// no heatmap components at all.
    /// </summary>
    public static void AddHeatmapComponents(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo, in AiSettingsCreationParameters settingsParameters) {
      var blobAssetManager = BaseSceneSingleton<BlobAssetManager>.Instance;
      var aiEntity = builtAiInfo.AiEntity;
      if(blobAssetManager.TryGetBlobAssetReference<AiHeatmapSettingsBlob>(settingsParameters.HeatmapSettingsId, out var heatmapSettingsBlob)) {
        var heatmapCount = heatmapSettingsBlob.Value.heatmapCount;
        var heatmapEntities = new Entity[heatmapCount];
        for (int j = 0; j < heatmapCount; j++) {
          var heatmapEntity = HeatMapHelpers.CreateHeatmapEntity(entityCommandBuffer, heatmapSettingsBlob,aiEntity, builtAiInfo.BehaviourId, j);
          // Heatmaps entities need overtaking ability components to make angular deviation
          AiOvertakingHelpers.AddOvertakingComponentsToHeatmapEntity(entityCommandBuffer, heatmapEntity);
          // Index j matches the index given to CreateHeatmapEntity, so the array order follows the
          // heatmap order in the blob.
          heatmapEntities[j] = heatmapEntity;
        }
        HeatMapHelpers.AddHeatmapsComponentsToEntity(entityCommandBuffer, builtAiInfo.AiEntity, heatmapEntities);
      
      }
    }
    #endregion

  }

}
