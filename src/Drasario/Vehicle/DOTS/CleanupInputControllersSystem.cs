/*
 * Clears the gearbox shift-up and shift-down flags on every active entity's player input data once
 * dynamics have updated, so a shift request does not carry over into later updates. OnCreate
 * builds the query of entities with ActivateTag and writable PlayerInputControllerComponentData.
 * OnUpdate schedules the clearing job in parallel over that query.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Collections;
using Drasario.DOTS;
using Drasario.Physics.Dynamics;

namespace Drasario.Vehicle.DOTS
{
	[UpdateInGroup(typeof(PostDynamicsUpdateSystemGroup))]
	public partial struct CleanupInputControllersSystem : ISystem
	{
		private partial struct CleanupInputControllersJob : IJobEntity
		{
            /// <summary>
            /// Reset inputs when downshift or upshift are processed
            /// </summary>
            public void Execute(ref PlayerInputControllerComponentData playerInputControllerComponentData)
			{
				playerInputControllerComponentData.inputControllerData.GearBox.ShiftDown = false;
				playerInputControllerComponentData.inputControllerData.GearBox.ShiftUp = false;
			}
		}

		private EntityQuery _playerEntityQuery;
        
        public void OnCreate(ref SystemState state)
        {
            _playerEntityQuery = state.GetEntityQuery(ComponentType.ReadOnly<ActivateTag>(),
                                                      ComponentType.ReadWrite<PlayerInputControllerComponentData>());
        }

        public void OnUpdate(ref SystemState state)
		{
			var inputsCleanupJob = new CleanupInputControllersJob();
			// The job is chained onto state.Dependency and stored back into it, so it runs after
			// earlier writers of these components and later systems wait for it.
			state.Dependency = inputsCleanupJob.ScheduleParallel(_playerEntityQuery, state.Dependency);
		}
	}
}
