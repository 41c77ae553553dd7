/*
 * A blob element that links a source route id to a destination route id, stored in
 * RacingLineRoutes.RoutesConnections.
 */
using Drasario.Common;
using Drasario.RacingLine.DOTS.Mathematics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
	public struct RacingLineRouteConnection
	{
		public RacingLineRouteId fromRouteId;
		public RacingLineRouteId toRouteId;
	}
}
