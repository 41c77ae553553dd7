/*
 * A contract for code that adds jobs when racing line data caching is scheduled. Implementations
 * receive the map of next cached data per entity, the world and a dependency handle.
 */
using Drasario.DOTS;
using Unity.Assertions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
	public interface RacingLineDataCacheSystemClient
	{
		/// <summary>
		/// Return a handle that depends on the incoming one so that later work waits for both.
		/// </summary>
		JobHandle OnDataCachingScheduled( NativeParallelHashMap<Entity, RacingLineDataCacheSystem.RacingLineUserData> nextCachedData, World world, JobHandle handle );
	}
}
