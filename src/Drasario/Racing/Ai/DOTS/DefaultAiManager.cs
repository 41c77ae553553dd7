/*
 * Creates the ECS AI for a race: one AI setup per racer, plus opponent-tracking entities for every
 * ordered pair of AIs. CreateAiFactory registers behaviour, skill and FSM builders with a new
 * AiBehaviourFactory and keeps them so Delete can dispose them.
 * CreateAiEntitiesForAllDynamicsInRace walks the racers by index and turns each racer's AI
 * settings and the AI catalogs into DefaultAiCreationParameters. It passes them to
 * CreateAiEntities with one shared command buffer, then adds the opponent entities keyed by ids
 * from the base AiBehaviourIds and calls OnEntityCommandBufferFilled. Delete undoes this: it
 * disposes the builders, destroys the opponent entities, then calls base.Delete.
 */
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.DOTS;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs.Ai;
using Drasario.Racing.DynamicsContext;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;
using Unity.Entities;

namespace Drasario.Racing.Ai.DOTS
{
    /// <summary>
    /// The base class supplies Factory, AiBehaviourIds, AiBehaviourIdToCreationParameters and the
    /// command-buffer and container helpers used below.
    /// </summary>
    public class DefaultAiManager : IAiManager
    {
        /// <summary>
        /// Created in CreateAiFactory, and null before that call and after Delete; it is kept only
        /// so Delete can dispose each builder.
        /// </summary>
        private List<IAiFactoryBuilder> _factoryBuilders;
        /// <summary>
        /// Source of racers, set by the constructor and cleared in Delete; after that,
        /// CreateAiEntitiesForAllDynamicsInRace does nothing.
        /// </summary>
        private IRacersManagementModule _racersManagementModule;

        public DefaultAiManager(World world, IRacersManagementModule racersManagementModule) : base(world)
        {
            _racersManagementModule = racersManagementModule;
        }

        /// <summary>
        /// Teardown order: drop the racer module, dispose the builders, destroy the opponent
        /// entities through Factory.World, then run base.Delete last.
        /// </summary>
        public override void Delete()
        {
            _racersManagementModule = null;
            // The null check makes a repeated Delete, or a Delete before CreateAiFactory, skip
            // builder disposal.
            if (_factoryBuilders != null)
            {
                int builderCount = _factoryBuilders.Count;
                for (int i = 0; i < builderCount; i++)
                {
                    _factoryBuilders[i].Dispose();
                }

                _factoryBuilders.Clear();
                _factoryBuilders = null;
            }

            // Skipped when the world is missing or already disposed, since its EntityManager can't
            // be used then.
            if (Factory.World != null && Factory.World.IsCreated)
            {
                EntityManager entityManager = Factory.World.EntityManager;
                // Running jobs must finish first, because destroying entities is a structural
                // change that would conflict with jobs still reading them.
                entityManager.CompleteAllTrackedJobs();
                // Only entities carrying AiOpponentData, the ones made by
                // CreateAiOpponentDataEntity, are destroyed; the query is disposed right after
                // use.
                EntityQuery query = entityManager.CreateEntityQuery(typeof(AiOpponentData));
                entityManager.DestroyEntity(query);
                query.Dispose();
            }

            base.Delete();
        }


        /// <summary>
        /// Registers three builders on the new factory and mirrors them in _factoryBuilders, whose
        /// initial capacity of 3 matches that count.
        /// </summary>
        protected override AiBehaviourFactory CreateAiFactory(World world)
        {
            AiBehaviourFactory aiBehaviourFactory = new AiBehaviourFactory(world);
            _factoryBuilders = new List<IAiFactoryBuilder>(3);

            var behaviourFactoryBuilder = new AiBehaviourFactoryBuilder(world);
            aiBehaviourFactory.AddBuilder(behaviourFactoryBuilder);
            _factoryBuilders.Add(behaviourFactoryBuilder);

            var skillsFactoryBuilder = new AiSkillFactoryBuilder();
            aiBehaviourFactory.AddBuilder(skillsFactoryBuilder);
            _factoryBuilders.Add(skillsFactoryBuilder);

            // The FSM builder consumes the FsmCreationParameters produced by
            // CreateDefaultAiFsmCreationParameters below.
            var defaultFsmFactoryBuilder = new DefaultAiFsmFactoryBuilder();
            aiBehaviourFactory.AddBuilder(defaultFsmFactoryBuilder);
            _factoryBuilders.Add(defaultFsmFactoryBuilder);

            return aiBehaviourFactory;
        }


        protected override void CreateAiEntitiesForAllDynamicsInRace()
        {
            if (_racersManagementModule != null)
            {
                // One command buffer collects the commands for every racer and every opponent
                // entity, and OnEntityCommandBufferFilled is called once at the end.
                EntityCommandBuffer entityCommandBuffer = CreateDefaultAiFactoryEntityCommandBuffer();
                int total = _racersManagementModule.RacersCount;
                // Containers are sized to the racer count before any racer is added.
                SetAiContainersCapacity(total);

                for (int i = 0; i < total; i++)
                {
                    // Returns null, after logging an error, for a racer without vehicle dynamics.
                    IAiCreationParameters aiBehaviourCreationParameters = GetAiBehaviourCreationParameters(i);
                    CreateAiEntities(aiBehaviourCreationParameters, entityCommandBuffer, false);
                }

                // Runs after the racer loop and reads the base AiBehaviourIds and
                // AiBehaviourIdToCreationParameters.
                CreateAiOpponentDataEntities(entityCommandBuffer);
                OnEntityCommandBufferFilled();
            }
        }

        /// <summary>
        /// Creates one entity per ordered pair of distinct ids, so each AI tracks every other AI
        /// separately. With 4 ids that gives 4 times 3 = 12 entities, and both (A, B) and (B, A)
        /// exist; self-pairs are never made.
        /// </summary>
        private void CreateAiOpponentDataEntities(EntityCommandBuffer entityCommandBuffer)
        {
            int total = AiBehaviourIds.Length;

            for (int i = 0; i < total; i++)
            {
                AiBehaviourId ownerId = AiBehaviourIds[i];

                for (int j = 0; j < total; j++)
                {
                    if (j != i)
                    {
                        AiBehaviourId targetId = AiBehaviourIds[j];

                        // Pairs whose owner's parameters don't implement
                        // IAiBehaviourCreationParametersProvider are skipped, and the owner's
                        // settings, not the target's, configure the pair.
                        if (AiBehaviourIdToCreationParameters[ownerId] is IAiBehaviourCreationParametersProvider provider)
                        {
                            var behaviourCreationParameters = provider.BehaviourCreationParameters;
                            CreateAiOpponentDataEntity(entityCommandBuffer, ownerId, targetId,
                                in behaviourCreationParameters);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Assembles one opponent-tracking entity. The avoidance-dependent parts are added only
        /// when the avoidance settings blob is found; otherwise the entity keeps just the two ids,
        /// ActivateTag and the four default-valued data components.
        /// </summary>
        private void CreateAiOpponentDataEntity(EntityCommandBuffer entityCommandBuffer, AiBehaviourId ownerId, AiBehaviourId targetId, in AiBehaviourCreationParameters creationParameters)
        {
            Entity aiOpponentDataEntity = entityCommandBuffer.CreateEntity();
            // The owner id is a shared component, so these entities are grouped into chunks by
            // owner; the target id is a plain component.
            entityCommandBuffer.AddSharedComponent(aiOpponentDataEntity, new AiOpponentDataOwnerId { value = ownerId });
            entityCommandBuffer.AddComponent(aiOpponentDataEntity, new AiOpponentDataTargetId { value = targetId });
            entityCommandBuffer.AddComponent<ActivateTag>(aiOpponentDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentData>(aiOpponentDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentAvoidanceData>(aiOpponentDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentRacingLineData>(aiOpponentDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentAvoidanceRacingLineData>(aiOpponentDataEntity);

            // AvoidanceSettingsId is the preset's AvoidanceSettingsUID cast to int in
            // CreateAiBehaviourCreationParameters.
            if (BlobAssetManager.Instance.TryGetBlobAssetReference< AiAvoidanceSettingsBlob>(creationParameters.AvoidanceSettingsId, out BlobAssetReference<AiAvoidanceSettingsBlob> clrDistancesBlobReference))
            {
                entityCommandBuffer.AddComponent(aiOpponentDataEntity,
                    new AiAvoidanceSettingsBlobContainer { blobReference = clrDistancesBlobReference });

                float clrSamplingPeriod = clrDistancesBlobReference.Value.clrSamplingPeriod;
                // The AI initialization group's delta time and the blob's sampling period go into
                // AiOpponentClrData, which provides clrDistancesCount for the buffer below.
                float deltaTime =
                    Factory.World
                        .GetExistingSystemManaged<AiSystemGroup>()
                        .GetSystemGroupDeltaTime<AiInitializationSystemGroup>();
                var aiClrData = new AiOpponentClrData(deltaTime, clrSamplingPeriod);
                entityCommandBuffer.AddComponent(aiOpponentDataEntity, aiClrData);

                DynamicBuffer<AiOpponentClrDistance> bufferClrDistance =
                    entityCommandBuffer.AddBuffer<AiOpponentClrDistance>(aiOpponentDataEntity);
                // Capacity is set first so the loop doesn't reallocate. The default entries make
                // the buffer length equal clrDistancesCount from the start, so a count of zero
                // leaves the buffer empty.
                bufferClrDistance.Capacity = aiClrData.clrDistancesCount;
                for (int i = 0; i < aiClrData.clrDistancesCount; i++)
                {
                    bufferClrDistance.Add(default(AiOpponentClrDistance));
                }
            }
        }

        /// <summary>
        /// Resolves missing preset and skill-profile ids to catalog defaults, then builds
        /// behaviour, skill and FSM parameters for the racer at the index. Returns null when the
        /// racer's actor, dynamics module or dynamics is missing.
        /// </summary>
        private IAiCreationParameters GetAiBehaviourCreationParameters(int index)
        {
            IRacer racer = _racersManagementModule.GetRacerAtIndex(index);
            // The null-conditional chain yields null if the actor or its dynamics module is
            // absent, which leads to the error path below.
            Drasario.Vehicle.Dynamics dynamics = racer.VehicleActor?.DynamicsModule?.Dynamics;
            if (dynamics != null)
            {
                var racerAiCreationSettings = racer.Data.RacerCreationData.RacerAiCreationSettings;

                VehicleAiSettingsCatalog aiSettingsCatalog =
                    DatabaseManager.Instance.GetCatalog<VehicleAiSettingsCatalog>();

                // An invalid preset id falls back to the catalog's default preset, written into
                // racerAiCreationSettings before the description lookup uses it.
                if (racerAiCreationSettings.AiSettingsPresetId == UniqueId.Invalid)
                {
                    var behaviourConfiguration = aiSettingsCatalog.Data.Configuration;
                    racerAiCreationSettings.AiSettingsPresetId = behaviourConfiguration.DefaultAiSettingsPreset;
                }

                VehicleAiSettingsDescription aiSettingsDescription =
                    aiSettingsCatalog.GetDescription(racerAiCreationSettings.AiSettingsPresetId);


                VehicleAiSkillsCatalog aiSkillsCatalog = DatabaseManager.Instance.GetCatalog<VehicleAiSkillsCatalog>();
                // A skill profile id of 0 counts as unset and is replaced by the catalog default,
                // cast to int to match the field.
                if (racerAiCreationSettings.AiSkillProfileSettings.skillProfileId == 0)
                {
                    var aiSkillConfiguration = aiSkillsCatalog.Data.Configuration;
                    racerAiCreationSettings.AiSkillProfileSettings.skillProfileId =
                        (int)aiSkillConfiguration.DefaultSkillProfileId;
                }

                AiBehaviourCreationParameters aiBehaviourCreationParameters =
                    CreateAiBehaviourCreationParameters(racerAiCreationSettings, aiSettingsDescription, dynamics);

                AiSkillCreationParameters aiSkillCreationParameters =
                    CreateAiSkillCreationParameters(racerAiCreationSettings, aiSkillsCatalog);

                // The FSM parameters depend only on the preset description and the catalog, not on
                // the racer itself.
                var fsmCreationParameters = CreateDefaultAiFsmCreationParameters(aiSettingsDescription, aiSettingsCatalog);

                // The parameters target the ECS entity of the racer's dynamics.
                return new DefaultAiCreationParameters(dynamics.EntityECS, fsmCreationParameters, aiBehaviourCreationParameters,
                    aiSkillCreationParameters);
            }

            Logger.LogError(GetType().Name, "Could not find dynamics for racer : " + racer.Id);
            return null;
        }

        /// <summary>
        /// Maps the preset's FSM structure to DefaultAiFsmCreationParameters. Each state
        /// definition's settings data is matched by type to one of four slots; if two definitions
        /// share a type the later one wins, a missing type leaves its slot at default, and other
        /// types are ignored. Each StateId is the settings UniqueId cast to int, the key
        /// DefaultAiFsmFactoryBuilder uses for its blob lookups.
        /// </summary>
        private DefaultAiFsmCreationParameters CreateDefaultAiFsmCreationParameters(VehicleAiSettingsDescription aiSettingsDescription, VehicleAiSettingsCatalog aiSettingsCatalog)
        {
            VehicleAiSettingsContainer settingsContainer = aiSettingsCatalog.Data.Configuration.AiSettingsContainer;
            VehicleAiSettingsPreset aiSettingsPreset = aiSettingsDescription.AiSettingsPreset;

            var aiAssistanceStateCreationSetting = default(AiStateCreationSettings);
            var aiGridStartStateCreationSetting = default(AiStateCreationSettings);
            var aiNormalStateCreationSetting = default(AiStateCreationSettings);
            var aiOvertakingStateCreationSetting = default(AiStateCreationSettings);

            UniqueId vehicleAiFsmStructureSettingsUID = aiSettingsPreset.VehicleAiFsmStructureSettingsUID;

            VehicleAiFsmStructureSettings vehicleAiFsmStructureSettings =
                settingsContainer.GetVehicleAiFsmStructureSettings(vehicleAiFsmStructureSettingsUID);

            int stateDefinitionsCount = vehicleAiFsmStructureSettings.Data.StateDefinitions.Count;
            for (int i = 0; i < stateDefinitionsCount; i++)
            {
                var vehicleAiFsmStructureState = vehicleAiFsmStructureSettings.Data.StateDefinitions[i];
                UniqueId vehicleAiStateSettingsUID = vehicleAiFsmStructureState.StateSettingsId;
                VehicleAiStateSettings vehicleAiStateSettings =
                    settingsContainer.GetVehicleAiStateSettings(vehicleAiStateSettingsUID);
                IVehicleAiStateSettingsData stateSettingsData = vehicleAiStateSettings.Data;

                if (stateSettingsData is NormalStateSettingsData)
                {
                    aiNormalStateCreationSetting = new AiStateCreationSettings
                    {
                        PseudoStateId = stateSettingsData.GetPseudoStateFsmId(),
                        StateId = (int)vehicleAiStateSettingsUID,
                    };
                }
                else if (stateSettingsData is OvertakingStateSettingsData)
                {
                    aiOvertakingStateCreationSetting = new AiStateCreationSettings
                    {
                        PseudoStateId = stateSettingsData.GetPseudoStateFsmId(),
                        StateId = (int)vehicleAiStateSettingsUID,
                    };
                }
                else if (stateSettingsData is GridStartStateSettingsData)
                {
                    aiGridStartStateCreationSetting = new AiStateCreationSettings
                    {
                        PseudoStateId = stateSettingsData.GetPseudoStateFsmId(),
                        StateId = (int)vehicleAiStateSettingsUID,
                    };
                }
                else if (stateSettingsData is AssistanceStateSettingsData)
                {
                    aiAssistanceStateCreationSetting = new AiStateCreationSettings
                    {
                        PseudoStateId = stateSettingsData.GetPseudoStateFsmId(),
                        StateId = (int)vehicleAiStateSettingsUID,
                    };
                }
            }

            // The default state is picked by index into StateDefinitions, so it can be any state
            // type. Its pseudo-state id becomes DefaultPseudoStateId, which the builder uses as
            // the start state.
            int defaultStateIndex = vehicleAiFsmStructureSettings.Data.DefaultStateIndex;
            UniqueId defaultStateSettingsUID = vehicleAiFsmStructureSettings.Data.StateDefinitions[defaultStateIndex].StateSettingsId;
            VehicleAiStateSettings defaultVehicleAiStateSetting = settingsContainer.GetVehicleAiStateSettings(defaultStateSettingsUID);
            IVehicleAiStateSettingsData defaultStateSettingsData = defaultVehicleAiStateSetting.Data;
            byte defaultPseudoStateFsmId = defaultStateSettingsData.GetPseudoStateFsmId();

            // FsmStructureId is the structure UniqueId cast to int, the key for the builder's
            // transitions blob lookup.
            return new DefaultAiFsmCreationParameters
            {
                AssistanceState = aiAssistanceStateCreationSetting,
                DefaultPseudoStateId = defaultPseudoStateFsmId,
                FsmStructureId = (int)vehicleAiFsmStructureSettingsUID,
                GridState = aiGridStartStateCreationSetting,
                NormalState = aiNormalStateCreationSetting,
                OvertakingState = aiOvertakingStateCreationSetting,
            };
        }

        /// <summary>
        /// Looks up the skill profile by the racer's id, cast back to UniqueId. Only the pace id
        /// comes from the profile; the profile id and global level pass through from the racer
        /// settings.
        /// </summary>
        private AiSkillCreationParameters CreateAiSkillCreationParameters(RacerAiCreationSettings racerAiCreationSettings,
            VehicleAiSkillsCatalog aiSkillsCatalog)
        {
            var skillsProfile =
                aiSkillsCatalog.Data.GetAiSkillsProfile((UniqueId)racerAiCreationSettings.AiSkillProfileSettings
                    .skillProfileId);
            return new AiSkillCreationParameters
            {
                SkillPaceId = (int)skillsProfile.SkillPaceId,
                SkillProfileId = racerAiCreationSettings.AiSkillProfileSettings.skillProfileId,
                SkillsGlobalLevel = racerAiCreationSettings.AiSkillProfileSettings.skillsGlobalLevel,
            };
        }

        /// <summary>
        /// Creates two native motion blobs from the same linear-motion data: one scaled by the
        /// dynamics' overall LevelCoefficient, one by the braking-specific coefficient.
        /// </summary>
        private AiBehaviourCreationParameters CreateAiBehaviourCreationParameters(
            RacerAiCreationSettings racerAiCreationSettings, VehicleAiSettingsDescription aiSettingsDescription,
            Drasario.Vehicle.Dynamics dynamics)
        {
            var aiSettingsPreset = aiSettingsDescription.AiSettingsPreset;

            var dynamicsData = dynamics.DynamicsData;
            var globalLevelMotionDataBlobReference =
                dynamicsData.LinearMotionParamsDataContainer.CreateNativeMotionDataBlobAsset(dynamics
                    .LevelCoefficient);

            var brakingLevelMotionDataBlobReference = dynamicsData.LinearMotionParamsDataContainer
                .CreateNativeMotionDataBlobAsset(dynamics.GetSpecificLevelCoefficient(LevelingBrakingModel
                    .LevelTypes));
            // ControlsSettingsId, DrivingSettingsId, GripSafetySettingsId,
            // SteeringAngleComputationSettingsId, SteeringTargetSettingsId and the
            // curvature-radius curve id all take PathFollowingSettingsUID, and IsPlayer mirrors
            // dynamics.IsHero.
            return new AiBehaviourCreationParameters
            {
                AvoidanceSettingsId = (int)aiSettingsPreset.AvoidanceSettingsUID,
                BrakingLevelMotionDataBlobReference = brakingLevelMotionDataBlobReference,
                ControlsSettingsId = (int)aiSettingsPreset.PathFollowingSettingsUID,
                DrivingSettingsId = (int)aiSettingsPreset.PathFollowingSettingsUID,
                ExtrapolationSettingsId = (int)aiSettingsPreset.ExtrapolationSettingsUID,
                GlobalLevelmotionDataBlobReference = globalLevelMotionDataBlobReference,
                GripSafetySettingsId = (int)aiSettingsPreset.PathFollowingSettingsUID,
                HeatmapSettingsId = (int)aiSettingsPreset.HeatmapSettingsUID,
                IsAvoidingOpponents = racerAiCreationSettings.IsAiAvoidingOpponents,
                IsPlayer = dynamics.IsHero,
                RacingLineToPathParametersId = (int)aiSettingsPreset.RacingLineToPathSettingsUID,
                SteeringAngleComputationSettingsId = (int)aiSettingsPreset.PathFollowingSettingsUID,
                SteeringPidSettingsId = (int)aiSettingsPreset.VehicleAiSteeringControlPidSettingsUID,
                SteeringTargetDistanceFromCurvatureRadiusCurveId =
                    (int)aiSettingsPreset.PathFollowingSettingsUID,
                SteeringTargetSettingsId = (int)aiSettingsPreset.PathFollowingSettingsUID,
            };
        }
    }
}
