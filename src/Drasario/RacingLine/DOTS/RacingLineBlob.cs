using System.Runtime.CompilerServices;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// The racing line blob is the content of the racing line asset that is read by the AI at runtime.
	/// Gates are the building blocks of the racing line, and the generic data.
	/// Routes are possible paths of the map, defined as subsections of gate links.
	/// </summary>
	internal struct RacingLineBlob
	{
		#region Fields
		/// <summary>
		/// Gates, links and routes are addressed by their id value as an array index. All getters
		/// here index directly, without bounds checks.
		/// </summary>
		internal int                version;
		internal RacingLineGates    gates;              // The racing line's gates.
		internal RacingLineGatesLinks gatesLinks;       // The gates links.
		internal RacingLineGatesWaypoints gatesWaypointsData;   // The gates waypoints.
		internal RacingLineRoutes    routesData;        // Defines the different variants of this racing line (including the main). Not used in this class, to help navigation functions.
		internal BlobArray<RacingLineZone> zonesData;       // The manually defined curves of the racing lines.
		internal BlobArray<RacingLineDataPoint> dataPoints; // The precomputed points from spline interpolation.
		#endregion

		// Performance markers
		private static readonly ProfilerMarker _getRouteFromLinkPerfMarker = new ProfilerMarker(ProfilerCategory.Ai, "RacingLine.TryGetRouteIdFromLink");

		#region Properties
		/// <summary>
		/// Positions and right directions are separate arrays, so their counts are exposed
		/// separately.
		/// </summary>
		public int GatesPositionsCount
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.gates.gatesPositions.Length; }
		}

		public int GatesRightDirectionsCount
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.gates.gatesRightDirection.Length;}
		}

		public int GatesLinksCount
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.gatesLinks.links.Length; }
		}

		public int RoutesCount
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.routesData.Routes.Length; }
		}

		public int DataPointsCount
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.dataPoints.Length; }
		}
		#endregion

		#region Gates row data access
		/// <summary>
		/// Get the gate right direction from a gate index.
		/// </summary>
		/// <param name="gateIndex">A gate index.</param>
		/// <returns>The direction from the racing line calculation.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGateRightDirectionFromIndex(int gateIndex)
		{
			return this.gates.gatesRightDirection[gateIndex];
		}

		/// <summary>
		/// Get the gate up direction from a gate index.
		/// </summary>
		/// <param name="gateIndex">A gate index.</param>
		/// <returns>The up direction of the gate.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGateUpDirectionFromIndex(int gateIndex)
		{
			return this.gates.gatesUpDirection[gateIndex];
		}

		/// <summary>
		/// Get the two gate positions of a link from the link index.
		/// </summary>
		/// <param name="linkIndex">A link index.</param>
		/// <returns>The two gate positions of the link.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public GateLinksPosition GetGateLinkPositionsFromIndex(int linkIndex)
		{
			ref var gatesArray = ref this.gatesLinks.links;
			// A link stores gate ids, which are converted to indices to read gate positions.
			var currentGateId = gatesArray[linkIndex].currentGate;
			var nextGateId = gatesArray[linkIndex].nextGate;

			var currentGatePos = this.GetGatePosition(currentGateId);
			var nextGatePos = this.GetGatePosition(nextGateId);

			return new GateLinksPosition(currentGatePos, nextGatePos);
		}

		/// <summary>
		/// Get the position of a gate from its id.
		/// </summary>
		/// <param name="gateId">A gate id.</param>
		/// <returns>The position of the gate.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGatePosition(RacingLineGateId gateId)
		{
			return this.GetGatePositionFromIndex(this.GetGateIndex(gateId));
		}

		/// <summary>
		/// Get the position of a gate from its index.
		/// </summary>
		/// <param name="gateIndex">A gate index.</param>
		/// <returns>The position of the gate.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGatePositionFromIndex(int gateIndex)
		{
			return this.gates.gatesPositions[gateIndex];
		}

		/// <summary>
		/// Get a gate index from a gate id.
		/// </summary>
		/// <param name="id">A gate id.</param>
		/// <returns>The gate index.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetGateIndex(RacingLineGateId id)
		{
			// NULL returns 65535, which is out of range for any lookup.
			return id.value;
		}

		/// <summary>
		/// Get a gate id from a gate index.
		/// </summary>
		/// <param name="gateIndex">A gate index.</param>
		/// <returns>The gate id.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateId GetGateId(int gateIndex)
		{
			return new RacingLineGateId(gateIndex);
		}

		/// <summary>
		/// Get the gate ids of the two gates linked by a single link, from the link id.
		/// </summary>
		/// <param name="linkId">A link id.</param>
		/// <returns>The start and end gates ids of the link.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public GateLinkGatesIds GetGateLinkGatesIds(RacingLineGateLinkId linkId)
		{
			return this.GetGateLinkGatesIdsFromIndex(this.GetGateLinkIndex(linkId));
		}

		/// <summary>
		/// Get the gate ids of the two gates linked by a single link, from the link index.
		/// </summary>
		/// <param name="linkIndex">A link index.</param>
		/// <returns>The start and end gates ids of the link.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public GateLinkGatesIds GetGateLinkGatesIdsFromIndex(int linkIndex)
		{
			ref var linksArray = ref this.gatesLinks.links;
			return GetGateLinkGatesIdsFromIndex(linkIndex, ref linksArray);
		}

		/// <summary>
		/// Get the gate ids of the two gates linked by a single link, from the link index.
		/// </summary>
		/// <param name="linkIndex">A link index.</param>
		/// <returns>The start and end gates ids of the link.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static GateLinkGatesIds GetGateLinkGatesIdsFromIndex(int linkIndex, ref BlobArray<RacingLineGateLink> links)
		{
			var currentGateId = links[linkIndex].currentGate;
			var nextGateId = links[linkIndex].nextGate;

			return new GateLinkGatesIds(currentGateId, nextGateId);
		}

		/// <summary>
		/// Get a link index from a link id.
		/// </summary>
		/// <param name="id">A link id.</param>
		/// <returns>The link index.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetGateLinkIndex(RacingLineGateLinkId id)
		{
			return id.value;
		}

		/// <summary>
		/// Get the id of a link.
		/// </summary>
		/// <param name="linkIndex">A link index.</param>
		/// <returns>The link id.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateLinkId GetGateLinkId(int linkIndex)
		{
			return new RacingLineGateLinkId(linkIndex);
		}

		/// <summary>
		/// Get the start gate index of a link.
		/// </summary>
		/// <param name="linkIndex">A link index.</param>
		/// <returns>The gate index.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetGateLinkStartGateIndexFromLinkIndex(int linkIndex)
		{
			ref var gatesLinksArray = ref this.gatesLinks.links;
			return GetGateIndex(gatesLinksArray[linkIndex].currentGate);
		}

		/// <summary>
		/// Get the end gate index of a link.
		/// </summary>
		/// <param name="linkIndex">A link index.</param>
		/// <returns>The gate index.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetGateLinkEndGateIndexFromLinkIndex(int linkIndex)
		{
			ref var gatesLinksArray = ref this.gatesLinks.links;
			return GetGateIndex(gatesLinksArray[linkIndex].nextGate);
		}
		#endregion

		#region Routes data access
		/// <summary>
		/// Get the main route id.
		/// </summary>
		/// <returns>The id of the main route.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetMainRouteIndex()
		{
			// The main route index is 0, as routes list is sorted.
			return 0;
		}

		/// <summary>
		/// Check if the given route id is the main route.
		/// </summary>
		/// <param name="routeId">A route id.</param>
		/// <returns>True if this route id is the main route.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsMainRoute(RacingLineRouteId routeId)
		{
			return this.GetRouteIndex(routeId) == this.GetMainRouteIndex();
		}

		/// <summary>
		/// Get the main route id.
		/// </summary>
		/// <returns>The id of the main route.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRouteId GetMainRouteId()
		{
			return this.GetRouteIdFromIndex(this.GetMainRouteIndex());
		}

		/// <summary>
		/// Check if the main route is looping.
		/// </summary>
		/// <returns>True if the main route is looping.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsMainRouteLooping()
		{
			return this.IsRouteLoopingFromIndex(this.GetMainRouteIndex());
		}

		/// <summary>
		/// Get the links ids that specify the start and end of a given route.
		/// </summary>
		/// <param name="routeId">A route id.</param>
		/// <returns>The first and last links of the route.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateLinkIds GetRouteGatesLinksIds(RacingLineRouteId routeId)
		{
			return this.GetRouteGatesLinksIdsFromIndex(this.GetRouteIndex(routeId));
		}

		/// <summary>
		/// Get the links ids that specify the start and end of a given route.
		/// </summary>
		/// <param name="routeIndex">A route index.</param>
		/// <returns>The first and last links of the route.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateLinkIds GetRouteGatesLinksIdsFromIndex(int routeIndex)
		{
			ref var routesArray = ref this.routesData.Routes;
			// Both ends are inclusive: the route runs from fromGateLinkId through toGateLinkId.
			return new RacingLineGateLinkIds(routesArray[routeIndex].fromGateLinkId, routesArray[routeIndex].toGateLinkId);
		}

		/// <summary>
		/// Check if a route is looping, meaning the first and the last gates are the same, from a route index.
		/// </summary>
		/// <param name="routeIndex">A route index.</param>
		/// <returns>True if the route is looping.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsRouteLoopingFromIndex(int routeIndex)
		{
			var routeLinks = this.GetRouteGatesLinksIdsFromIndex(routeIndex);
			var startGateIds = this.GetGateLinkGatesIds(routeLinks.fromGateLinkId);
			var endGateIds = this.GetGateLinkGatesIds(routeLinks.toGateLinkId);

			// Looping means the first link's start gate is the last link's end gate.
			return startGateIds.fromGateId == endGateIds.toGateId;
		}

		/// <summary>
		/// Check if a route is looping, meaning the first and the last gates are the same, from a route id.
		/// </summary>
		/// <param name="routeId">A route id.</param>
		/// <returns>True if the route is looping.</returns>
		public bool IsRouteLooping(RacingLineRouteId routeId)
		{
			return this.IsRouteLoopingFromIndex(this.GetRouteIndex(routeId));
		}

		/// <summary>
		/// Get the racing line index from the route id.
		/// </summary>
		/// <param name="id">A route id.</param>
		/// <returns>The index of the route in the racing line.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetRouteIndex(RacingLineRouteId id)
		{
			return id.value;
		}

		/// <summary>
		/// Get the racing line route id from the route index.
		/// </summary>
		/// <param name="routeIndex">A route index.</param>
		/// <returns>The id of the route in the racing line.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRouteId GetRouteIdFromIndex(int routeIndex)
		{
			return new RacingLineRouteId(routeIndex);
		}

		/// <summary>
		/// Try to get a route from a link.
		/// </summary>
		/// <param name="linkId">A link id.</param>
		/// <returns>The id of the first route the link is in.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal bool TryGetRouteIdFromLink(RacingLineGateLinkId linkId, out RacingLineRouteId routeId)
		{
			ref var routes = ref this.routesData.Routes;
			int routesCount = routes.Length;

			// Iterates routes until there is a route where the given link is inside the range fromGateLinkId - toGateLinkId.
			for (byte i = 0; i < routesCount; i++)
			{
				var route = routes[i];
				// Returns the first match in array order, so when routes overlap, a lower index
				// (the main route first) wins.
				if (linkId >= route.fromGateLinkId
				    && linkId <= route.toGateLinkId)
				{
					routeId = new RacingLineRouteId(i);
					return true;
				}
			}

			routeId = RacingLineRouteId.NULL;
			return false;
		}
		#endregion

		#region Special route data
		/// <summary>
		/// Get a route id from a route index.
		/// </summary>
		/// <param name="routeIndex">A route index.</param>
		/// <returns>The route id.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRouteId GetRouteId(int routeIndex)
		{
			return new RacingLineRouteId(routeIndex);
		}

		/// <summary>
		/// Get a route from an id.
		/// </summary>
		/// <param name="id">A route id.</param>
		/// <returns>The route.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRoute GetRoute(RacingLineRouteId id)
		{
			return this.routesData.Routes[this.GetRouteIndex(id)];
		}

		/// <summary>
		/// Get a route connection data from a route index.
		/// </summary>
		/// <param name="routeIndex">A route index.</param>
		/// <returns>The route connection.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRouteConnection GetRouteConnectionFromIndex(int routeIndex)
		{
			return this.routesData.RoutesConnections[routeIndex];
		}

		/// <summary>
		/// Get the number of links of a route.
		/// </summary>
		/// <param name="route">A route.</param>
		/// <returns>The number of links of the route.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetLinksCountInRoute(RacingLineRoute route)
		{
			// Inclusive range. For example, links 4 to 9 give 9-4+1 = 6 links. This assumes
			// toGateLinkId is not less than fromGateLinkId.
			return route.toGateLinkId.value - route.fromGateLinkId.value + 1;
		}
		#endregion

		#region RacingLinesCurve row data access
		/// <summary>
		/// Get a RacingLineZoneId from an index.
		/// </summary>
		/// <param name="curveIndex">A curve index.</param>
		/// <returns>Id of the curve.</returns>
		public RacingLineZoneId GetZoneId(int curveIndex)
		{
			return new RacingLineZoneId(curveIndex);
		}
		#endregion

		#region RacingLineDataPoint data access
		/// <summary>
		/// Get a RacingLineDataPointId from an index.
		/// </summary>
		/// <param name="dataPointIndex">A data point index.</param>
		/// <returns>Id of the data point.</returns>
		public RacingLineDataPointId GetDataPointId(int dataPointIndex)
		{
			return new RacingLineDataPointId(dataPointIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineDataPoint GetDataPointFromIndex(int dataPointIndex)
		{
			return this.dataPoints[dataPointIndex];
		}
		#endregion
	}
}
