/*
 * Each update, for every active AI entity, sets how fast the path's lateral deviation may change
 * and resets the lateral deviation computation strategy, in the strategic layer before route
 * planning. OnCreate builds one query, and OnUpdate hands it to a parallel job, so the job runs
 * only on entities holding all seven listed components. The limit comes from the overtaking
 * settings blob while an overtaking corridor is in use, and from the driving settings blob
 * otherwise. The file also defines the follow-speed component data, whose constructor zeroes its
 * numeric state.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Entities;

namespace Drasario.GCU3.Ai.DOTS
{
	[BurstCompile]
	[UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
	[UpdateBefore(typeof(AiRoutePlanificationSystem))]
	public partial struct UpdateLateralDeviationStrategySystem : ISystem
	{
		/// <summary>
		/// Built once in OnCreate and reused by OnUpdate; besides the job's parameters it also
		/// requires ActivateTag and BrakingPointVelocityTargetData.
		/// </summary>
		private EntityQuery _aiEntityQuery;

		public void OnCreate(ref SystemState state)
		{
			_aiEntityQuery = state.GetEntityQuery(ComponentType.ReadOnly<ActivateTag>(),
			                                      ComponentType.ReadWrite<LateralDeviationComputionStrategyContainer>(),
			                                      ComponentType.ReadWrite<MaxPathLateralDeviationChangeSpeed>(),
			                                      ComponentType.ReadOnly<BrakingPointVelocityTargetData>(),
			                                      ComponentType.ReadOnly<DrivingSettingsBlobContainer>(),
			                                      ComponentType.ReadOnly<OvertakingSettingsBlobContainer>(),
				                                  ComponentType.ReadOnly<OvertakingProgressionData>());

			// With no matching entity, OnUpdate is skipped and no job is scheduled.
			state.RequireForUpdate(_aiEntityQuery);
		}

		public void OnDestroy(ref SystemState state) { }

		[BurstCompile]
		public void OnUpdate(ref SystemState state)
		{
			new UpdateLateralDeviationStrategyJob().ScheduleParallel(_aiEntityQuery);
		}

		[BurstCompile]
		private partial struct UpdateLateralDeviationStrategyJob : IJobEntity
		{
			public void Execute(ref LateralDeviationComputionStrategyContainer lateralDeviationStrategy,
			                    ref MaxPathLateralDeviationChangeSpeed lateralDeviationChangeSpeed,
			                    in OvertakingProgressionData overtakingProgressionData,
			                    in DrivingSettingsBlobContainer drivingSettingsBlobContainer,
			                    in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer)
			{
				// Overtaking values apply only when the corridor flag is set and the sub state is
				// neither Cancelled nor None; for example, a set flag with a Cancelled sub state
				// falls back to the driving value.
				if (!overtakingProgressionData.isUsingOvertakingCorridor || 
				    overtakingProgressionData.overtakingSubState == OvertakingSubState.Cancelled || 
				    overtakingProgressionData.overtakingSubState == OvertakingSubState.None)
				{
					// Set Default Driving DeltaMeter
					lateralDeviationChangeSpeed.value = drivingSettingsBlobContainer.blobReference.Value.maxPathLateralDeviationChangeSpeed;
				}
				else
				{
					// Set Overtaking Deltameter
					lateralDeviationChangeSpeed.value = overtakingSettingsBlobContainer.blobReference.Value.maxOvertakingPathLateralDeviationChangeSpeed;
				}
				
				// Leaving the default strategy
				lateralDeviationStrategy.value = LateralDeviationComputationStrategy.None;
			}
		}
	}

	public struct AiFollowSpeedComponentData : IComponentData
	{
		public bool  useFollowSpeed;
		public float baseTargetVelocity;
		public float followSpeedTargetVelocity;
		public float timeToCollisionInS;
		/// <summary>
		/// The speed the follow speed control holds, as a proportion [0;1] of the reference speed.
		/// </summary>
		public float SpeedProportionReference;
		public MotionOption MotionOption;

		/// <summary>
		/// Only the flag is set; the velocities, time to collision and speed proportion start at
		/// zero, on the global level motion data.
		/// </summary>
		public AiFollowSpeedComponentData(bool useFollowSpeed)
		{
			this.useFollowSpeed = useFollowSpeed;
			baseTargetVelocity = 0.0f;
			followSpeedTargetVelocity = 0.0f;
			timeToCollisionInS = 0.0f;
			SpeedProportionReference = 0.0f;
			MotionOption = MotionOption.GlobalLevel;
		}
	}
}
