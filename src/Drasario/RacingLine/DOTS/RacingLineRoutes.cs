/*
 * Describes the route graph in blob data. Each route spans a range of gate links, and routes are
 * joined by connections and carry tags. Links hold forward and backward connections plus extra
 * per-link connections to other routes.
 */
using Drasario.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// As an IBufferElementData, this lets an entity carry a dynamic list of preferred route ids.
	/// </summary>
	public struct RacingLinePreferredRoute : IBufferElementData
	{
		public RacingLineRouteId RouteId;
	}

	public struct RacingLineRoute
	{
		public RacingLineGateLinkId fromGateLinkId;
		public RacingLineGateLinkId toGateLinkId;
	}

	public struct RacingLineRouteTag
	{
		public int Tags;
	}

	public struct RacingLineRoutes
	{
		public BlobArray<RacingLineRoute> Routes;
		public BlobArray<RacingLineRouteConnection> RoutesConnections;
		public BlobArray<RacingLineRouteTag> RouteTags;
	}

	public struct RouteLinkConnection
	{
		public RacingLineGateLinkId link;
		public RacingLineRouteId route;
	}

	public struct RacingLineRouteLinksConnection
	{
		public BlobArray<RacingLineGateLinkId> forwardLinkConnections;
		public BlobArray<RacingLineGateLinkId> backwardLinkConnections;
		internal BlobArray<bool> IsLinkAnIntersection;
		/// <summary>
		/// Nested BlobArrays give each link its own variable-length list of link and route pairs.
		/// </summary>
		internal BlobArray<BlobArray<RouteLinkConnection>> linkAdditionalForwardConnections;
		internal BlobArray<BlobArray<RouteLinkConnection>> linkAdditionalBackwardConnections;
	}

	/// <summary>
	/// Bundles a route with its first and last link indices and its looping and main-route flags.
	/// </summary>
	public struct RouteData
	{
		public RacingLineRouteId routeId;
		public RacingLineRoute route;
		public int routeFirstLinkIndex;
		public int routeLastLinkIndex;
		public bool isRouteLooping;
		public bool isMainRoute;
	}

	/// <summary>
	/// The result of a traversal: a success flag, the resulting registration data and the traversal
	/// distance left over.
	/// </summary>
	public struct TraversalRequestOuput
	{
		public bool isSuccess;
		public RacingLineRegistrationData racingLineRegistrationData;
		public float remainingTraversalDistance;
	}
}
