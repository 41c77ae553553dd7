/*
 * Creates and tears down AI entities for both race opponents and traffic cars in one ECS world.
 * CreateAiFactory registers a traffic, an opponent and a skill builder with the factory and keeps
 * them for disposal. CreateAiEntitiesForAllDynamicsInRace fills a single command buffer with AI
 * entities for every racer, then for every traffic actor that has dynamics, and finally creates
 * the AiOpponentData entities. The public Schedule methods queue jobs that write components
 * through BeginFixedStepSimulation command buffers, so their changes land when that system plays
 * back. Delete releases module references, disposes the builders and destroys all AiOpponentData
 * entities.
 */
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Actor;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Dynamics;
using Drasario.GCU3.RaceMode.Traffic;
using Drasario.Racing.Ai;
using Drasario.Racing.Ai.DOTS;
using Drasario.Racing.Catalogs.Ai;
using Drasario.Racing.DynamicsContext;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.GCU3.Ai.DOTS
{
	using RacingLine = Drasario.RacingLine;
	public sealed class TrafficAiManager : IAiManager
	{
		// Members
		private List<IAiFactoryBuilder> _factoryBuilders;
		/// <summary>
		/// Set to null by Delete; the public Schedule methods check it and do nothing afterwards.
		/// </summary>
		private IRacersManagementModule _racersManagementModule;
		private TrafficManagementModule _trafficManagementModule;

		public TrafficAiManager(World world, IRacersManagementModule racersManagementModule, TrafficManagementModule trafficManagementModule)
			: base(world)
		{
			_trafficManagementModule = trafficManagementModule;
			_racersManagementModule = racersManagementModule;
		}

		public override void Delete()
		{
			// Free references
			_racersManagementModule = null;
			_trafficManagementModule = null;

			// Dispose ai builders
			if ( _factoryBuilders != null )
			{
				// i caches the count once; j is the running index.
				for ( int i = _factoryBuilders.Count, j = 0; j < i; j++ )
				{
					_factoryBuilders[j].Dispose();
				}

				_factoryBuilders.Clear();
				_factoryBuilders = null;
			}

			// Destroy Ai entities
			if ( Factory.World != null && Factory.World.IsCreated )
			{
				EntityManager entityManager = Factory.World.EntityManager;
				entityManager.CompleteAllTrackedJobs();

				// Destroys every AiOpponentData entity in the world, which covers those created at
				// the end of CreateAiEntitiesForAllDynamicsInRace.
				EntityQuery aiEntitiesQuery = entityManager.CreateEntityQuery(typeof(AiOpponentData));
				entityManager.DestroyEntity(aiEntitiesQuery);
				aiEntitiesQuery.Dispose();
			}

			base.Delete();
		}

		protected override AiBehaviourFactory CreateAiFactory(World world)
		{
			AiBehaviourFactory aiFactory = new AiBehaviourFactory(world);
			_factoryBuilders = new List<IAiFactoryBuilder>(2);

			// Each builder is both registered with the factory and kept in _factoryBuilders,
			// because Delete disposes them from that list.
			TrafficAiFactoryBuilder trafficAiBuilder = new TrafficAiFactoryBuilder(world);
			aiFactory.AddBuilder(trafficAiBuilder);
			_factoryBuilders.Add(trafficAiBuilder);

			OpponentAiFactoryBuilder opponentAiBuilder = new OpponentAiFactoryBuilder(world);
			aiFactory.AddBuilder(opponentAiBuilder);
			_factoryBuilders.Add(opponentAiBuilder);

			AiSkillFactoryBuilder skillFactoryBuilder = new AiSkillFactoryBuilder();
			aiFactory.AddBuilder(skillFactoryBuilder);
			_factoryBuilders.Add(skillFactoryBuilder);

			return aiFactory;
		}

		protected override void CreateAiEntitiesForAllDynamicsInRace()
		{
			// One buffer collects the commands for every racer and traffic car.
			EntityCommandBuffer entityCommandBuffer = CreateDefaultAiFactoryEntityCommandBuffer();

			int opponentCount = _racersManagementModule.RacersCount;
			// Capacity counts all traffic actors, e.g. 4 racers plus 10 traffic cars gives 14,
			// even though traffic cars without dynamics are skipped later.
			int aiCount = _trafficManagementModule.TrafficActors.Count + opponentCount;
			SetAiContainersCapacity(aiCount);

			for ( var i = 0; i < opponentCount; i++ )
			{
				IRacer racer = _racersManagementModule.GetRacerAtIndex(i);
				IAiCreationParameters aiOpponentCreationParameters = GCU3AiBuilderHelpers.GetAiBehaviourCreationParameters(
					racer,
					(UniqueId)329531,
					(UniqueId)329529
				);

				CreateAiEntities(aiOpponentCreationParameters, entityCommandBuffer, false);
				// Appends the dynamics entity and AI index to the vehicle name so each AI can be
				// identified in the scene.
				racer.VehicleActor.name = $"{racer.VehicleActor.name} - {aiOpponentCreationParameters.DynamicsEntity.ToString()} - AI:{i}";
			}

			for ( var i = 0; i < _trafficManagementModule.TrafficActors.Count; i++ )
			{
				TrafficActor trafficActor = _trafficManagementModule.TrafficActors[i];
				// Returns null when the traffic car has no dynamics; such a traffic car gets no
				// AI entities and is skipped.
				IAiCreationParameters aiCreationParameters = GetTrafficAiBehaviourCreationParameters(i);
				if ( aiCreationParameters == null )
				{
					continue;
				}
				CreateAiEntities(aiCreationParameters, entityCommandBuffer, false);

				// Traffic AI indices continue after the racers: with 3 racers, traffic car 0 is
				// AI:3. The index follows list position, so skipped cars leave gaps.
				trafficActor.gameObject.name = $"{trafficActor.gameObject.name} - {aiCreationParameters.DynamicsEntity.ToString()} - AI:{opponentCount + i}";
			}

			// Runs after both loops so it sees the ids and parameters gathered for every created
			// AI.
			GCU3AiBuilderHelpers.CreateAiOpponentDataEntities(Factory, entityCommandBuffer, AiBehaviourIds, AiBehaviourIdToCreationParameters, true);

			OnEntityCommandBufferFilled();
		}

		private DefaultTrafficAiBehaviourParameters GetTrafficAiBehaviourCreationParameters(int index)
		{
			// The null-conditional also covers a traffic actor with no dynamics module.
			TrafficDynamics trafficDynamics = _trafficManagementModule.TrafficActors[index].TrafficDynamicsModule?.TrafficDynamics;
			if ( trafficDynamics != null )
			{
				VehicleAiSettingsCatalog vehicleAiSettingsCatalog = DatabaseManager.Instance.GetCatalog<VehicleAiSettingsCatalog>();
				GCU3AiSettingsCatalog gcu3AiSettingsCatalog = DatabaseManager.Instance.GetCatalog<GCU3AiSettingsCatalog>();
				
				// Every traffic car uses this same fixed vehicle AI settings entry plus the
				// catalog's default GCU3 settings.
				VehicleAiSettingsDescription vehicleAiSettingsDescription = vehicleAiSettingsCatalog.GetDescription((UniqueId)329053);
				UniqueId gcu3AiDefaultSettingsId = gcu3AiSettingsCatalog.Data.Configuration.DefaultAiSettings;
				GCU3AiSettingsDescription gcu3AiDefaultSettingsDescription = gcu3AiSettingsCatalog.GetDescription(gcu3AiDefaultSettingsId);
				TrafficAiCreationParameters trafficAiCreationParameters = CreateAiBehaviourCreationParameters(vehicleAiSettingsDescription, gcu3AiDefaultSettingsDescription);
				// The traffic dynamics entity is passed in, and
				// DefaultTrafficAiBehaviourParameters uses it as both dynamics and AI entity.
				return new DefaultTrafficAiBehaviourParameters(trafficDynamics.EntityECS, trafficAiCreationParameters);
			}

			Drasario.Common.IDrasarioLogger.LogError<GCU3Tags.Traffic>(GetType().Name, $"Could not find dynamics for traffic Ai of index {index}");
			return null;
		}

		private TrafficAiCreationParameters CreateAiBehaviourCreationParameters(VehicleAiSettingsDescription aiSettingsDescription, GCU3AiSettingsDescription gcu3AiDefaultSettingsDescription)
		{
			VehicleAiSettingsPreset aiSettingsPreset = aiSettingsDescription.AiSettingsPreset;
			GCU3AiSettingsPreset gcu3AiSettingsPreset = gcu3AiDefaultSettingsDescription.AiSettingsPreset;
			
			// Lane count of the current traffic settings caps MaxLaneCount.
			int localLaneCount = _trafficManagementModule.TrafficSettings.Lanes.Count;

			// Route planning comes from the GCU3 preset and everything else from the vehicle
			// preset; four different ids all reuse PathFollowingSettingsUID, and opponent
			// avoidance is off.
			TrafficAiCreationParameters trafficAiCreationParameters = new TrafficAiCreationParameters()
			{
				IsAvoidingOpponents = false,
				RacingLineToPathParametersId = (int)aiSettingsPreset.RacingLineToPathSettingsUID,
				RoutePlanificationSettingsId = (int)gcu3AiSettingsPreset.AiRoutePlanificationSettingsUid,
				DrivingSettingsId = (int)aiSettingsPreset.PathFollowingSettingsUID,
				ControlsSettingsId = (int)aiSettingsPreset.PathFollowingSettingsUID,
				AvoidanceSettingsId = (int)aiSettingsPreset.AvoidanceSettingsUID,
				SteeringTargetDistanceFromCurvatureRadiusCurveId = (int)aiSettingsPreset.PathFollowingSettingsUID,
				MaxLaneCount = localLaneCount,
				SteeringPidSettingsId = (int)aiSettingsPreset.VehicleAiSteeringControlPidSettingsUID,
				SteeringAngleComputationSettingsId = (int)aiSettingsPreset.PathFollowingSettingsUID,
			};

			return trafficAiCreationParameters;
		}

		/// <summary>
		/// Works on each racer's dynamics entity, which holds the RacingLineRouteStatus written by
		/// the job.
		/// </summary>
		public void ScheduleResetRacingLineRouteStatusJob()
		{
			if ( _racersManagementModule != null )
			{
				var opponentCount = _racersManagementModule.RacersCount;
				for ( var i = 0; i < opponentCount; i++ )
				{
					Entity dynamicsEntity = _racersManagementModule.GetRacerAtIndex(i).VehicleActor.DynamicsModule.Dynamics.EntityECS;
					ScheduleResetRacingLineRouteStatusJob(dynamicsEntity);
				}
			}
		}

		private void ScheduleResetRacingLineRouteStatusJob(Entity dynamicsEntity)
		{
			// Each call creates its own buffer and schedules one job, so a race with N racers
			// queues N jobs.
			BeginFixedStepSimulationEntityCommandBufferSystem beginFixedStepSimulationEntityCommandBufferSystem = World.GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();
			EntityCommandBuffer entityCommandBuffer = beginFixedStepSimulationEntityCommandBufferSystem.CreateCommandBuffer();
			ResetRacingLineRouteStatusJob job = new ResetRacingLineRouteStatusJob()
			{
				EntityCommandBuffer = entityCommandBuffer,
				DynamicsEntity = dynamicsEntity
			};

			JobHandle jobHandle = job.Schedule();
			// Registers the job so the command buffer system waits for it before playing the
			// buffer back.
			beginFixedStepSimulationEntityCommandBufferSystem.AddJobHandleForProducer(jobHandle);
		}

		/// <summary>
		/// ScheduleEnableRevvJob on all racers , CAUTION only for simulation
		/// </summary>
		public void ScheduleEnableRevvJob(bool enable)
		{
			if ( _racersManagementModule != null )
			{
				var opponentCount = _racersManagementModule.RacersCount;
				for ( var i = 0; i < opponentCount; i++ )
				{
					Entity dynamicsEntity = _racersManagementModule.GetRacerAtIndex(i).VehicleActor.DynamicsModule.Dynamics.EntityECS;
					// Racers whose dynamics entity has no AI behaviour entity are skipped.
					if ( TryGetAiBehaviourMainEntityFromDynamicsEntity(dynamicsEntity, out Entity aiEntity) )
					{
						ScheduleEnableRevvJob(aiEntity, enable);
					}
				}
			}
		}

		private void ScheduleEnableRevvJob(Entity aiEntity, bool enable)
		{
			BeginFixedStepSimulationEntityCommandBufferSystem beginFixedStepSimulationEntityCommandBufferSystem = World.GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();
			EntityManager entityManager = World.EntityManager;

			EntityCommandBuffer entityCommandBuffer = beginFixedStepSimulationEntityCommandBufferSystem.CreateCommandBuffer();

			// Read now on the main thread; the job writes this copy back with only enable changed,
			// so any change made to the component before playback is overwritten. The AI entity
			// must carry AiRevvComponentData for this read to succeed.
			var aiRevvComponentData = entityManager.GetComponentData<AiRevvComponentData>(aiEntity);

			EnableRevvComponentsJob job = new EnableRevvComponentsJob()
			{
				EntityCommandBuffer = entityCommandBuffer,
				AiRevvComponentData = aiRevvComponentData,
				Enable = enable,
				AiEntity = aiEntity
			};

			JobHandle jobHandle = job.Schedule();
			beginFixedStepSimulationEntityCommandBufferSystem.AddJobHandleForProducer(jobHandle);
		}

		[BurstCompile]
		private struct ResetRacingLineRouteStatusJob : IJob
		{
			public EntityCommandBuffer EntityCommandBuffer;
			[ReadOnly] public Entity DynamicsEntity;

			public void Execute()
			{
				// Replaces the whole component, so every field other than ForceRouteChange is
				// reset to its default value.
				EntityCommandBuffer.SetComponent(DynamicsEntity, new RacingLine.DOTS.RacingLineRouteStatus()
				{
					ForceRouteChange = true
				});
			}
		}

		private struct EnableRevvComponentsJob : IJob
		{
			public EntityCommandBuffer EntityCommandBuffer;
			public AiRevvComponentData AiRevvComponentData;
			public bool Enable;
			[ReadOnly] public Entity AiEntity;

			public void Execute()
			{
				// Changes only the job's own copy; the entity is updated when the buffer plays
				// back.
				AiRevvComponentData.enable = Enable;
				EntityCommandBuffer.SetComponent(AiEntity, AiRevvComponentData);
			}
		}
	}
}
