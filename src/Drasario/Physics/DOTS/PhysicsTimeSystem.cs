using Unity.Burst;
using Unity.Entities;
using Drasario.DOTS;
using Unity.Entities.Hybrid.Systems;
using Unity.Physics;
using Unity.Physics.Systems;
using Unity.Physics.GraphicsIntegration;
using Unity.Transforms;
using Unity.Mathematics;
using UnityEngine.Scripting;

namespace Drasario.Physics.DOTS
{
	/// <summary>
	/// This occurs first in its group so the time value
	/// is settled for everything below this system. Also includes a wait for the physics job which we
	/// need to finish before reading the MostRecentFixedTime value.
	/// </summary>
	[BurstCompile]
	[UpdateInGroup(typeof(Drasario.DOTS.PreBeginFixedStepSimulationEntityCommandBufferSystemGroup), OrderFirst = true)]

	[Preserve]
	public partial struct PhysicsTimeSystem : ISystem
	{
		[BurstCompile]
		public void OnUpdate(ref SystemState state)
		{
			double currentTime = UnityEngine.Time.time;

			// Without the fixed delta time singleton nothing is written, so any earlier
			// PhysicsTimeComponentData value stays in place.
			if (!SystemAPI.TryGetSingleton<FixedDeltaTimeComponentData>(out FixedDeltaTimeComponentData fdt))
			{
				return;
			}
			float fixedDeltaTime = fdt.DeltaTime;

			DynamicBuffer<MostRecentFixedTime> buffer = SystemAPI.GetBuffer<MostRecentFixedTime>(SystemAPI.GetSingletonEntity<MostRecentFixedTime>());

			float timeAhead = 0.0f;

			if (buffer.Length > 0)
			{
				// Element 0 is read as the last fixed step time. With time 10.05 and 10.00 stored,
				// timeAhead is 0.05. An empty buffer leaves it at zero.
				timeAhead = (float)(currentTime - buffer[0].ElapsedTime);
			}

			// When paused the physics t value needs to be clamped. The amount that it has drifted
			// by is less than one physics timestep and so can be ignored if paused
			if (timeAhead > fixedDeltaTime)
			{
				timeAhead = 0;
			}

			SystemAPI.SetSingleton(new PhysicsTimeComponentData()
			{
				TimeAhead = timeAhead,
			});
		}
	}
}
