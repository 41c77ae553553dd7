/*
 * Blob root for route selection. It holds tag masks for main, alternative, shortcut and
 * parallel-reachable routes, with probabilities for alternative and shortcut routes, and a
 * component carries the reference to it.
 */
using Drasario.Common;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
	public struct RouteConfiguration
	{
		/// <summary>
		/// Each mask is built from an int by RouteConfigurationSettings.BuildBlob.
		/// </summary>
		public Common.BitArray MainRouteTagMask;
		public Common.BitArray AlternativeRouteTagMask;
		public float AlternativeRouteNormalizedProbability;
		public Common.BitArray ShortcutRouteTagMask;
		public float ShortcutRouteNormalizedProbability;
		public Common.BitArray ReachableFromParallelRouteSections;
	}

	public struct RouteConfigurationBlobContainer : IComponentData
	{
		public BlobAssetReference<RouteConfiguration> Value;
	}
}
