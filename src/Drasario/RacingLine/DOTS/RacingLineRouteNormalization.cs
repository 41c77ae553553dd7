/*
 * A jagged blob layout: an outer array of structs, each holding its own float array of normalized
 * distances.
 */
using Drasario.DOTS;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.RacingLine.DOTS
{

	public struct RacingLineRouteGatesNormalizedDistances
	{
		public BlobArray<RacingLineRouteToGateNormalizedDistances> gatesNormalizedDistance;
	}

	public struct RacingLineRouteToGateNormalizedDistances
	{
		public BlobArray<float> routeToGateNormalizedDistance;
	}
}
