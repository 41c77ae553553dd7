/*
 * Once per physics step, before Jacobians are built, this system advances each active entity's
 * collision rejection filter. The filter queued in CollisionFilterToRejectNext becomes the current
 * one unless KeepCurrentCollisionFilter is set. The queued value is then always reset to 0.
 */
using Drasario.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics.Systems;

namespace Drasario.Physics.DOTS
{
	[UpdateInGroup(typeof(PhysicsCreateJacobiansGroup), OrderFirst = true)]
	[BurstCompile]
	public partial struct UpdateCollisionsRejectionFilterSystem : ISystem
	{
		EntityQuery _updateCollisionsRejectionFilterSystemQuery;

		public void OnCreate(ref SystemState state)
		{
			_updateCollisionsRejectionFilterSystemQuery = state.GetEntityQuery(
				new EntityQueryDesc
				{
					All = new ComponentType[]
					{
						ComponentType.ReadOnly<ActivateTag>(),
						ComponentType.ReadWrite<CollisionsRejectionFilterComponentData>()
					}
				});

			// The system does not update unless at least one entity has both ActivateTag and the
			// filter component.
			state.RequireForUpdate(_updateCollisionsRejectionFilterSystemQuery);
			state.RequireForUpdate<Unity.Physics.SimulationSingleton>();
		}

		[BurstCompile]
		public void OnDestroy(ref SystemState state) { }

		[BurstCompile]
		public void OnUpdate(ref SystemState state)
		{
			// With NoPhysics no step runs, so the filters are left untouched rather than promoted.
			if (SystemAPI.GetSingletonRW<Unity.Physics.SimulationSingleton>().ValueRW.Type == Unity.Physics.SimulationType.NoPhysics)
				return;

			var updateCollisionsRejectionFilterJob = new UpdateCollisionsRejectionFilterJob { };
			// Chaining on state.Dependency orders the job after earlier writers of the component.
			state.Dependency = updateCollisionsRejectionFilterJob.ScheduleParallel(_updateCollisionsRejectionFilterSystemQuery, state.Dependency);
		}

		[BurstCompile]
		partial struct UpdateCollisionsRejectionFilterJob : IJobEntity
		{
			[BurstCompile]
			public void Execute(ref CollisionsRejectionFilterComponentData collisionsRejectionFilterComponentData)
			{
				if (!collisionsRejectionFilterComponentData.KeepCurrentCollisionFilter)
				{
					collisionsRejectionFilterComponentData.CollisionFilterToReject =
						collisionsRejectionFilterComponentData.CollisionFilterToRejectNext;
				}

				// This runs whether or not the value was promoted, so a queued filter applies for
				// at most one step and is dropped if the current one is kept.
				collisionsRejectionFilterComponentData.CollisionFilterToRejectNext = 0;
			}
		}
	}
}
