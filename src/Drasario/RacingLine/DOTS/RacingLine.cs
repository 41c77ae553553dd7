/*
 * Wraps one container's racing-line data as a value type for DOTS code. It holds three blob
 * references taken together from a RacingLineDataContainer: the main blob (gates, links,
 * waypoints, routes, zones and data points), the baked blob (distances, directions, normals,
 * curvature and per-zone results) and the checkpoints blob. Almost every method is a thin lookup
 * that forwards to a method on one of these blobs or indexes one of their arrays. Id overloads
 * usually resolve an index and call the matching FromIndex overload. Some getters check IsCreated
 * and return a fixed fallback, while most dereference the blob directly and so need it to exist.
 * UpdateCheckpoints swaps in only the checkpoints blob from the same container.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.RacingLine.DOTS.Mathematics;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS {
	/// <summary>
	/// Being a struct, each copy holds its own set of blob references. Assigning it copies the
	/// references, not the blob data, and UpdateCheckpoints changes only the instance it is called
	/// on.
	/// </summary>
	public struct RacingLine {
		/// <summary>
		/// Id of the source container, compared in UpdateCheckpoints against the container that
		/// supplies new checkpoints.
		/// </summary>
		private int _containerId;
		/// <summary>
		/// Version of the source container, set at construction and refreshed whenever the
		/// checkpoints are replaced.
		/// </summary>
		private int _containerDataVersion;
		/// <summary>
		/// Main blob with gates, links, waypoints, routes, zones and data points. IsCreated and
		/// every count property except CheckpointsCount look only at this reference.
		/// </summary>
		private BlobAssetReference<RacingLineBlob> _racingLineBlobReference;
		/// <summary>
		/// Baked blob with derived values such as link distances and directions, gate normals,
		/// normalized distances, curvature, route lengths and per-zone data. Several getters fall
		/// back to a fixed value when it is not created.
		/// </summary>
		private BlobAssetReference<RacingLineBakedDataBlob> _racingLineBakedDataBlobReference;
		/// <summary>
		/// Checkpoints blob, the only reference that can be replaced after construction.
		/// </summary>
		private BlobAssetReference<CheckpointsBlob> _checkpointsBlobReference;

		/// <summary>
		/// Reports only whether the main blob exists; the baked and checkpoints blobs can still be
		/// missing when this is true.
		/// </summary>
		public bool IsCreated {
			[MethodImpl(MethodImplOptions.AggressiveInlining)] get { return this._racingLineBlobReference.IsCreated; }
		}

		public int ContainerId => _containerId;

		/// <summary>
		/// The count properties are guarded so that a default-constructed struct yields 0 instead
		/// of reading through an uncreated blob reference.
		/// </summary>
		public int GatesPositionsCount {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ( _racingLineBlobReference.IsCreated ) {
					return _racingLineBlobReference.Value.GatesPositionsCount;
				}

				return 0;
			}
		}

		public int GatesRightDirectionsCount {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ( _racingLineBlobReference.IsCreated ) {
					return _racingLineBlobReference.Value.GatesRightDirectionsCount;
				}

				return 0;
			}
		}

		public int GatesLinksCount {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ( _racingLineBlobReference.IsCreated ) {
					return _racingLineBlobReference.Value.GatesLinksCount;
				}

				return 0;
			}
		}

		/// <summary>
		/// Taken from the waypoints array length rather than from a count property on the blob.
		/// </summary>
		public int GatesWaypointsCount {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ( _racingLineBlobReference.IsCreated ) {
					return this._racingLineBlobReference.Value.gatesWaypointsData.gatesWaypoints.Length;
				}

				return 0;
			}
		}

		public int RoutesCount {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ( _racingLineBlobReference.IsCreated ) {
					return _racingLineBlobReference.Value.RoutesCount;
				}

				return 0;
			}
		}

		public int ZonesCount {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ( _racingLineBlobReference.IsCreated ) {
					return _racingLineBlobReference.Value.zonesData.Length;
				}

				return 0;
			}
		}

		public int DataPointsCount {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ( _racingLineBlobReference.IsCreated ) {
					return _racingLineBlobReference.Value.dataPoints.Length;
				}

				return 0;
			}
		}

		/// <summary>
		/// Guarded on the checkpoints blob, not the main blob, since the two references are set and
		/// replaced independently.
		/// </summary>
		public int CheckpointsCount {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if ( _checkpointsBlobReference.IsCreated ) {
					return _checkpointsBlobReference.Value.CheckpointsCount;
				}

				return 0;
			}
		}

		/// <summary>
		/// Unlike CheckpointsCount, these two read the checkpoints blob without an IsCreated check,
		/// so they need checkpoints data to be present (see HasCheckpointsData).
		/// </summary>
		public int StartCheckpointIndex => _checkpointsBlobReference.Value.startCheckpointIndex;
		public int EndCheckpointIndex => _checkpointsBlobReference.Value.endCheckpointIndex;

		/// <summary>
		/// Converts the stored start index to an id through the blob, with the same precondition as
		/// StartCheckpointIndex; EndCheckpointId does likewise for the end index.
		/// </summary>
		public CheckpointId StartCheckpointId {
			get { return _checkpointsBlobReference.Value.GetCheckpointIdFromIndex(this.StartCheckpointIndex); }
		}

		public CheckpointId EndCheckpointId {
			get { return _checkpointsBlobReference.Value.GetCheckpointIdFromIndex(this.EndCheckpointIndex); }
		}

		/// <summary>
		/// All three blob references, the id and the version are taken from the container at once,
		/// so they start out describing the same data set.
		/// </summary>
		public RacingLine(RacingLineDataContainer racingLineDataContainer) {
			this._containerId = racingLineDataContainer.Id;
			this._containerDataVersion = racingLineDataContainer.Version;
			this._racingLineBlobReference = racingLineDataContainer.RacingLineBlobReference;
			this._racingLineBakedDataBlobReference = racingLineDataContainer.RacingLineBakedDataBlobReference;
			this._checkpointsBlobReference = racingLineDataContainer.CheckpointsBlobReference;
		}

		/// <summary>
		/// Only the checkpoints reference and the version change; the main and baked blobs stay as
		/// the constructor captured them. A container id mismatch is logged, and the assignment
		/// below still runs. Because this is a struct method, callers need to write the struct back
		/// to wherever it is stored for the change to persist.
		/// </summary>
		public void UpdateCheckpoints( RacingLineDataContainer dataContainer ) {
			if ( this._containerId != dataContainer.Id ) {
				Logger.LogError(GetType().Name, "Can't update only the checkpoints from a different container");
			}

			this._checkpointsBlobReference = dataContainer.CheckpointsBlobReference;
			this._containerDataVersion = dataContainer.Version;
		}

		/// <summary>
		/// Start of the main route as a registration: the route's fromGateLinkId at ratio 0, that
		/// is, at the start of that link.
		/// </summary>
		public RacingLineRegistrationData GetMainRouteStartRegistration() {
			var gateLinkIds = GetRouteGatesLinksIds(GetMainRouteId());
			return new RacingLineRegistrationData(gateLinkIds.fromGateLinkId, 0f);
		}

		/// <summary>
		/// End of the main route as a registration: the route's toGateLinkId at ratio 1, that is,
		/// at the end of that link.
		/// </summary>
		public RacingLineRegistrationData GetMainRouteEndRegistration() {
			var gateLinkIds = GetRouteGatesLinksIds(GetMainRouteId());
			return new RacingLineRegistrationData(gateLinkIds.toGateLinkId, 1f);
		}

		//Gates
		//Getters
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateId GetGateId(int gateIndex) {
			return this._racingLineBlobReference.Value.GetGateId(gateIndex);
		}

		/// <summary>
		/// Returned by ref because a BlobArray locates its elements relative to its own address. A
		/// local copy would not point at the blob data, so callers should bind the result to a ref
		/// local.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<float3> GetGatePositionsArray() {
			return ref this._racingLineBlobReference.Value.gates.gatesPositions;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGatePosition(RacingLineGateId gateId) {
			return this._racingLineBlobReference.Value.GetGatePosition(gateId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGatePositionFromIndex(int gateIndex) {
			return this._racingLineBlobReference.Value.GetGatePositionFromIndex(gateIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetGateIndex(RacingLineGateId id) {
			return this._racingLineBlobReference.Value.GetGateIndex(id);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<float3> GetGateRightDirectionArray() {
			return ref this._racingLineBlobReference.Value.gates.gatesRightDirection;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGateRightDirection(RacingLineGateId gateId) {
			// Resolves the id to an index through the main blob, then reads the right-direction
			// array at that index.
			return GetGateRightDirectionFromIndex(GetGateIndex(gateId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGateRightDirectionFromIndex(int gateIndex) {
			ref var gatesRightDirections = ref this._racingLineBlobReference.Value.gates.gatesRightDirection;
			return GetGateRightDirectionFromIndex(gateIndex, ref gatesRightDirections);
		}

		/// <summary>
		/// Static overload for callers that already hold the array by ref, for example inside a
		/// loop, so the blob is not dereferenced again on each call.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float3 GetGateRightDirectionFromIndex(int gateIndex,
		                                                    ref BlobArray<float3> gatesRightDirections) {
			return gatesRightDirections[gateIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<float3> GetGateUpDirectionsArray() {
			return ref this._racingLineBlobReference.Value.gates.gatesUpDirection;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGateUpDirection(RacingLineGateId gateId) {
			return GetGateUpDirectionFromIndex(GetGateIndex(gateId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGateUpDirectionFromIndex(int gateIndex) {
			// Indexes the array inline rather than going through a static overload as the
			// right-direction getter does; the element read is the same kind of lookup.
			return this._racingLineBlobReference.Value.gates.gatesUpDirection[gateIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<float3> GetGateNormalsArray() {
			// Normals come from the baked blob, not from the main blob like the other gate arrays
			// above.
			return ref this._racingLineBakedDataBlobReference.Value.gatesNormalsData.gatesNormals;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public GateLinksPosition GetGateLinkPositions(RacingLineGateLinkId linkId) {
			return GetGateLinkPositionsFromIndex(GetGateLinkIndex(linkId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public GateLinksPosition GetGateLinkPositionsFromIndex(int linkIndex) {
			// Fetches both arrays by ref once and passes them to the overload below.
			ref var links = ref this._racingLineBlobReference.Value.gatesLinks.links;
			ref var gatesPositions = ref this._racingLineBlobReference.Value.gates.gatesPositions;
			return GetGateLinkPositionsFromIndex(linkIndex, ref links, ref gatesPositions);
		}

		/// <summary>
		/// The link entry supplies the ids of its current and next gate. Each id is mapped to an
		/// index through this instance's main blob, so the passed arrays should come from that same
		/// blob or the indices may not match them. Example: a link whose currentGate is g2 and
		/// nextGate is g3 yields (gatesPositions[index of g2], gatesPositions[index of g3]).
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public GateLinksPosition GetGateLinkPositionsFromIndex(int linkIndex,
		                                                       ref BlobArray<RacingLineGateLink> links,
		                                                       ref BlobArray<float3> gatesPositions) {
			var gateIdA = links[linkIndex].currentGate;
			var gateIdB = links[linkIndex].nextGate;

			ref var blob = ref _racingLineBlobReference.Value;
			var startPosition = gatesPositions[blob.GetGateIndex(gateIdA)];
			var endPosition = gatesPositions[blob.GetGateIndex(gateIdB)];
			return new GateLinksPosition(startPosition, endPosition);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public GateLinkGatesIds GetGateLinkGatesIds(RacingLineGateLinkId linkId) {
			return _racingLineBlobReference.Value.GetGateLinkGatesIds(linkId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public GateLinkGatesIds GetGateLinkGatesIdsFromIndex(int linkIndex) {
			return _racingLineBlobReference.Value.GetGateLinkGatesIdsFromIndex(linkIndex);
		}

		/// <summary>
		/// Forwards to the blob's GetGateLinkStartGateIndexFromLinkIndex, so "First" here and
		/// "Start" there name the same returned gate index.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetGateLinkFirstGateIndexFromLinkIndex(int linkIndex) {
			return _racingLineBlobReference.Value.GetGateLinkStartGateIndexFromLinkIndex(linkIndex);
		}

		//Links
		//Getters
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<RacingLineGateLink> GetGateLinksArray() {
			return ref this._racingLineBlobReference.Value.gatesLinks.links;
		}

		/// <summary>
		/// Indexed by link index, in the same way GetLinkDistanceByLinkIndex reads it.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<float> GetLinkDistancesArray() {
			return ref this._racingLineBakedDataBlobReference.Value.linksDistancesData.linksDistances;
		}

		/// <summary>
		/// Link curvature arrays. These are distinct from the zone curvature arrays under
		/// zonesBakedData that GetCurvatureRadiusFromZoneIndex reads.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<float> GetCurvatureRadiusArray() {
			return ref this._racingLineBakedDataBlobReference.Value.linksCurvatureData.curvatureRadiusArray;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<float> GetCurvatureSignCoefArray() {
			return ref this._racingLineBakedDataBlobReference.Value.linksCurvatureData.signCoefArray;
		}

		/// <summary>
		/// For a guarded per-gate lookup, use GetNormalizedDistanceFromGateIndex, which returns
		/// float.MinValue when the baked blob is missing.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<float> GetGateNormalizedDistancesArray() {
			return ref this._racingLineBakedDataBlobReference.Value.gatesNormalizedDistancesData
				.gatesNormalizedDistance;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetGateLinkIndex(RacingLineGateLinkId id) {
			return this._racingLineBlobReference.Value.GetGateLinkIndex(id);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateLinkId GetGateLinkId(int linkIndex) {
			return _racingLineBlobReference.Value.GetGateLinkId(linkIndex);
		}

		//Gate waypoints
		//Getters
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<RacingLineGateWaypoints> GetGateWaypointsArray() {
			return ref this._racingLineBlobReference.Value.gatesWaypointsData.gatesWaypoints;
		}

		//Route
		//Getters
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<RacingLineRoute> GetRoutesArray() {
			return ref this._racingLineBlobReference.Value.routesData.Routes;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateWaypoints GetWaypoint(RacingLineGateId waypointId) {
			// Goes through GetGateWaypointIndex, so the gate id's value is used as the waypoint
			// index.
			return GetWaypointFromIndex(GetGateWaypointIndex(waypointId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateWaypoints GetWaypointFromIndex(int waypointIndex) {
			return this._racingLineBlobReference.Value.gatesWaypointsData.gatesWaypoints[waypointIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetWaypointLeftTrackLimit(RacingLineGateId waypointId) {
			return GetWaypointLeftTrackLimitFromIndex(GetGateWaypointIndex(waypointId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetWaypointLeftTrackLimitFromIndex(int waypointIndex) {
			return this._racingLineBlobReference.Value.gatesWaypointsData.gatesWaypoints[waypointIndex].leftTrackLimit;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetWaypointRightTrackLimit(RacingLineGateId waypointId) {
			return GetWaypointRightTrackLimitFromIndex(GetGateWaypointIndex(waypointId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetWaypointRightTrackLimitFromIndex(int waypointIndex) {
			return this._racingLineBlobReference.Value.gatesWaypointsData.gatesWaypoints[waypointIndex].rightTrackLimit;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float2 GetWaypointTrackLimits(RacingLineGateId waypointId) {
			return GetWaypointTrackLimitsFromIndex(GetGateWaypointIndex(waypointId));
		}

		/// <summary>
		/// Packs the left limit into x and the right limit into y; GetWaypointRacingLimitsFromIndex
		/// uses the same layout for racing limits. The waypoint struct is copied out of the blob
		/// first, and both fields are read from that copy.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float2 GetWaypointTrackLimitsFromIndex(int waypointIndex) {
			var waypoint = this._racingLineBlobReference.Value.gatesWaypointsData.gatesWaypoints[waypointIndex];
			return new float2 { x = waypoint.leftTrackLimit, y = waypoint.rightTrackLimit };
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetWaypointLeftRacingLimit(RacingLineGateId waypointId) {
			return GetWaypointLeftRacingLimitFromIndex(GetGateWaypointIndex(waypointId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetWaypointLeftRacingLimitFromIndex(int waypointIndex) {
			return this._racingLineBlobReference.Value.gatesWaypointsData.gatesWaypoints[waypointIndex]
				.leftRacingLimit;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetWaypointRightRacingLimit(RacingLineGateId waypointId) {
			return GetWaypointRightRacingLimitFromIndex(GetGateWaypointIndex(waypointId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetWaypointRightRacingLimitFromIndex(int waypointIndex) {
			return this._racingLineBlobReference.Value.gatesWaypointsData.gatesWaypoints[waypointIndex]
				.rightRacingLimit;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float2 GetWaypointRacingLimits(RacingLineGateId waypointId) {
			return GetWaypointRacingLimitsFromIndex(GetGateWaypointIndex(waypointId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float2 GetWaypointRacingLimitsFromIndex(int waypointIndex) {
			var waypoint = this._racingLineBlobReference.Value.gatesWaypointsData.gatesWaypoints[waypointIndex];
			return new float2 { x = waypoint.leftRacingLimit, y = waypoint.rightRacingLimit };
		}

		/// <summary>
		/// No lookup: the id's value is the waypoint index, so waypoints are addressed in id order.
		/// Example: a gate id with value 7 reads gatesWaypoints[7]. Contrast with GetGateIndex,
		/// which resolves the id through the blob.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetGateWaypointIndex(RacingLineGateId id) {
			return id.value;
		}

		/// <summary>
		/// Returns the waypoint's raw flag byte; unlike most getters here it takes an index, with
		/// no id overload.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public byte GetGateWaypointFlags(int waypointIndex) {
			return this._racingLineBlobReference.Value.gatesWaypointsData.gatesWaypoints[waypointIndex].flags;
		}

		//Route
		//Getters
		public bool IsMainRoute(RacingLineRouteId routeId) {
			return _racingLineBlobReference.Value.IsMainRoute(routeId);
		}

		public RacingLineRouteId GetMainRouteId() {
			return _racingLineBlobReference.Value.GetMainRouteId();
		}

		public bool IsMainRouteLooping() {
			return _racingLineBlobReference.Value.IsMainRouteLooping();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsRouteLooping(RacingLineRouteId routeId) {
			return _racingLineBlobReference.Value.IsRouteLooping(routeId);
		}

		/// <summary>
		/// Looks up this route's connection entry and tests whether the route named by its
		/// toRouteId loops. The start variant below tests fromRouteId instead.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsRouteEndConnectedToLoopingRoute(RacingLineRouteId routeId) {
			var connection = GetRouteConnection(routeId);
			return IsRouteLooping(connection.toRouteId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsRouteStartConnectedToLoopingRoute(RacingLineRouteId routeId) {
			var connection = GetRouteConnection(routeId);
			return IsRouteLooping(connection.fromRouteId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsRouteLoopingFromIndex(int routeIndex) {
			return _racingLineBlobReference.Value.IsRouteLoopingFromIndex(routeIndex);
		}

		/// <summary>
		/// Returns the link ids bounding the route; the main-route registration getters read its
		/// fromGateLinkId and toGateLinkId.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateLinkIds GetRouteGatesLinksIds(RacingLineRouteId routeId) {
			return _racingLineBlobReference.Value.GetRouteGatesLinksIds(routeId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateLinkIds GetRouteGatesLinksIdsFromIndex(int routeIndex) {
			return _racingLineBlobReference.Value.GetRouteGatesLinksIdsFromIndex(routeIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetRouteIndex(RacingLineRouteId id) {
			return _racingLineBlobReference.Value.GetRouteIndex(id);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRouteId GetRouteIdFromIndex(int routeIndex) {
			return _racingLineBlobReference.Value.GetRouteIdFromIndex(routeIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRoute GetRoute(RacingLineRouteId id) {
			return _racingLineBlobReference.Value.GetRoute(id);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<RacingLineRouteConnection> GetRoutesConnections() {
			return ref this._racingLineBlobReference.Value.routesData.RoutesConnections;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRouteConnection GetRouteConnection(RacingLineRouteId routeId) {
			// The id is resolved to a route index through the blob, then the connection is read by
			// index.
			return GetRouteConnectionFromIndex(GetRouteIndex(routeId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRouteConnection GetRouteConnectionFromIndex(int routeIndex) {
			return _racingLineBlobReference.Value.GetRouteConnectionFromIndex(routeIndex);
		}

		/// <summary>
		/// These two baked arrays are indexed by route index, not link index, and each element is a
		/// link id.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateLinkId GetRouteLinkForwardConnectionFromIndex(int routeIndex) {
			return this._racingLineBakedDataBlobReference.Value.routeLinksConnectionData
				.forwardLinkConnections[routeIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateLinkId GetRouteLinkBackwardConnectionFromIndex(int routeIndex) {
			return this._racingLineBakedDataBlobReference.Value.routeLinksConnectionData
				.backwardLinkConnections[routeIndex];
		}

		/// <summary>
		/// The three link-connection accessors below are indexed by link index. The
		/// additional-connection getters return a nested BlobArray by ref so the element array
		/// stays inside the blob.
		/// </summary>
		internal bool IsLinkAnIntersection(int linkIndex) {
			return this._racingLineBakedDataBlobReference.Value.routeLinksConnectionData.IsLinkAnIntersection[
				linkIndex];
		}

		internal ref BlobArray<RouteLinkConnection> GetLinkForwardConnectionFromIndex(int linkIndex) {
			return ref this._racingLineBakedDataBlobReference.Value.routeLinksConnectionData
				.linkAdditionalForwardConnections[linkIndex];
		}

		internal ref BlobArray<RouteLinkConnection> GetLinkBackwardConnectionFromIndex(int linkIndex) {
			return ref this._racingLineBakedDataBlobReference.Value.routeLinksConnectionData
				.linkAdditionalBackwardConnections[linkIndex];
		}

		/// <summary>
		/// The out parameter is passed straight through, so its value when this returns false is
		/// whatever the blob method sets.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetRouteIdFromLink(RacingLineGateLinkId linkId, out RacingLineRouteId routeId) {
			return _racingLineBlobReference.Value.TryGetRouteIdFromLink(linkId, out routeId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetLinksCountInRoute(RacingLineRoute route) {
			return _racingLineBlobReference.Value.GetLinksCountInRoute(route);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRouteId GetRouteId(int routeIndex) {
			return _racingLineBlobReference.Value.GetRouteId(routeIndex);
		}

		/// <summary>
		/// Resolves the id to an index and calls the int overload. The two overloads differ only by
		/// parameter type, so passing an int selects the index version directly.
		/// </summary>
		public RacingLineRouteTag GetRouteTag(RacingLineRouteId routeId) {
			return GetRouteTag(GetRouteIndex(routeId));
		}

		public RacingLineRouteTag GetRouteTag(int routeIndex) {
			// Tags are stored in a per-route array in the main blob, read without an IsCreated
			// check.
			return this._racingLineBlobReference.Value.routesData.RouteTags[routeIndex];
		}

		//Zones
		//Getters
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<RacingLineZone> GetZonesArray() {
			return ref this._racingLineBlobReference.Value.zonesData;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateId GetZoneStartGateId(RacingLineZoneId curveId) {
			return GetZoneStartGateIdFromIndex(GetCurveIndex(curveId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateId GetZoneStartGateIdFromIndex(int curveIndex) {
			return this._racingLineBlobReference.Value.zonesData[curveIndex].zoneStartGateId;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateId GetZoneEndGateId(RacingLineZoneId curveId) {
			return GetZoneEndGateIdFromIndex(GetCurveIndex(curveId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateId GetZoneEndGateIdFromIndex(int curveIndex) {
			return this._racingLineBlobReference.Value.zonesData[curveIndex].zoneEndGateId;
		}

		/// <summary>
		/// Like GetGateWaypointIndex, the id's value is the zone index with no blob lookup.
		/// GetCurveId goes the other way through the blob's GetZoneId.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetCurveIndex(RacingLineZoneId id) {
			return id.value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineZoneId GetCurveId(int curveIndex) {
			return this._racingLineBlobReference.Value.GetZoneId(curveIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineZone GetCurve(RacingLineZoneId id) {
			return GetZoneFromIndex(GetCurveIndex(id));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineZone GetZoneFromIndex(int zoneIndex) {
			return this._racingLineBlobReference.Value.zonesData[zoneIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetCurvatureRadiusFromZoneIndex(int zoneIndex) {
			// Without baked data, a fixed radius of 100000 (1000 × 100) is returned instead of
			// reading the array. GetCurvatureRadiusFromGateLinkIndex uses the same fallback.
			if ( this._racingLineBakedDataBlobReference.IsCreated ) {
				return this._racingLineBakedDataBlobReference.Value.zonesBakedData.curvatureRadiusArray[zoneIndex];
			}

			return 1000.0f * 100.0f;
		}

		/// <summary>
		/// Builds a registration from two parallel baked arrays at the same zone index: the link
		/// from endLinkArray and the ratio on that link from ratioOnEndLinkArray. Returns
		/// RacingLineRegistrationData.NULL when baked data is missing.
		/// </summary>
		public RacingLineRegistrationData GetZoneEndRegistrationData(int zoneIndex) {
			if ( this._racingLineBakedDataBlobReference.IsCreated == false ) {
				return RacingLineRegistrationData.NULL;
			}

			return new RacingLineRegistrationData(this._racingLineBakedDataBlobReference.Value.zonesBakedData
			                                          .endLinkArray[zoneIndex],
			                                      this._racingLineBakedDataBlobReference.Value.zonesBakedData
			                                          .ratioOnEndLinkArray[zoneIndex]);
		}

		/// <summary>
		/// Same as the end variant, reading startLinkArray and ratioOnStartLinkArray.
		/// </summary>
		public RacingLineRegistrationData GetZoneStartRegistrationData(int zoneIndex) {
			if ( this._racingLineBakedDataBlobReference.IsCreated == false ) {
				return RacingLineRegistrationData.NULL;
			}

			return new RacingLineRegistrationData(this._racingLineBakedDataBlobReference.Value.zonesBakedData
			                                          .startLinkArray[zoneIndex],
			                                      this._racingLineBakedDataBlobReference.Value.zonesBakedData
			                                          .ratioOnStartLinkArray[zoneIndex]);
		}

		/// <summary>
		/// A zone's route comes from baked data; RacingLineRouteId.NULL is returned when that data
		/// is missing.
		/// </summary>
		public RacingLineRouteId GetZoneRouteId(int zoneIndex) {
			if ( this._racingLineBakedDataBlobReference.IsCreated == false ) {
				return RacingLineRouteId.NULL;
			}

			return this._racingLineBakedDataBlobReference.Value.zonesBakedData.routeIdArray[zoneIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetCurvatureAngleFromZoneIndex(int zoneIndex) {
			// Angle in radians, as the array name states; 0 when baked data is missing.
			if ( this._racingLineBakedDataBlobReference.IsCreated ) {
				return this._racingLineBakedDataBlobReference.Value.zonesBakedData
					.curvatureAngleInRadianArray[zoneIndex];
			}

			return 0.0f;
		}

		/// <summary>
		/// The fallback is 1.0 when baked data is missing. When baked data exists, the value comes
		/// from signCoefArray.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetCurvatureRadiusSignCoefFromZoneIndex(int zoneIndex) {
			if ( this._racingLineBakedDataBlobReference.IsCreated ) {
				return this._racingLineBakedDataBlobReference.Value.zonesBakedData
					.signCoefArray[zoneIndex];
			}

			return 1.0f;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetNormalizedLengthFromZoneIndex(int zoneIndex) {
			// Returns 0 when baked data is missing, the same fallback as the angle getter above.
			if ( this._racingLineBakedDataBlobReference.IsCreated ) {
				return this._racingLineBakedDataBlobReference.Value.zonesBakedData.normalizedLengthArray[zoneIndex];
			}

			return 0.0f;
		}

		//Racing line
		//Getters
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref BlobArray<RacingLineDataPoint> GetDataPointsArray() {
			return ref this._racingLineBlobReference.Value.dataPoints;
		}

		/// <summary>
		/// Combines two blobs: the link id comes from the main blob's data point, and the ratio
		/// comes from the baked blob through GetDataPointRatioFromIndex. That call has no IsCreated
		/// check, so both blobs need to exist.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRegistrationData GetDataPointRegistrationData(int dataPointIndex) {
			return new RacingLineRegistrationData(this._racingLineBlobReference.Value.dataPoints[dataPointIndex]
				                                      .gateLinkId,
			                                      GetDataPointRatioFromIndex(dataPointIndex));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetDataPointPositionFromIndex(int dataPointIndex) {
			return this._racingLineBlobReference.Value.dataPoints[dataPointIndex].position;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineGateLinkId GetDataPointLinkFromIndex(int dataPointIndex) {
			return this._racingLineBlobReference.Value.dataPoints[dataPointIndex].gateLinkId;
		}

		/// <summary>
		/// The argument is used as an index into dataPoints.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetDataPointLateralDeviationFromIndex(int zoneIndex) {
			return this._racingLineBlobReference.Value.dataPoints[zoneIndex].lateralDeviation;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetDataPointNormalFromIndex(int index) {
			return this._racingLineBlobReference.Value.dataPoints[index].normal;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetDataPointIntegerTagFromIndex(int index) {
			return this._racingLineBlobReference.Value.dataPoints[index].tagMask;
		}

		/// <summary>
		/// The id's value is the data point index directly; GetDataPointId maps the other way
		/// through the blob.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetDataPointIndex(RacingLineDataPointId id) {
			return id.value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineDataPointId GetDataPointId(int dataPointIndex) {
			return this._racingLineBlobReference.Value.GetDataPointId(dataPointIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineDataPoint GetDataPoint(RacingLineDataPointId id) {
			return GetDataPointFromIndex(GetDataPointIndex(id));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineDataPoint GetDataPointFromIndex(int dataPointIndex) {
			return this._racingLineBlobReference.Value.dataPoints[dataPointIndex];
		}

		/// <summary>
		/// Reads the baked blob without checking IsCreated, unlike the guarded zone getters above.
		/// </summary>
		public float GetDataPointRatioFromIndex(int dataPointIndex) {
			return this._racingLineBakedDataBlobReference.Value.GetRatioFromDataPointIndex(dataPointIndex);
		}

		//Racing line
		//Normals
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGateNormal(RacingLineGateId gateId) {
			// The gate index comes from the main blob, while the normal is read from the baked
			// blob.
			return GetGateNormalByIndex(GetGateIndex(gateId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetGateNormalByIndex(int gateIndex) {
			return this._racingLineBakedDataBlobReference.Value.gatesNormalsData.gatesNormals[gateIndex];
		}

		//Racing line
		//Links
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetLinkDirection(RacingLineGateLinkId linkId) {
			// Direction and distance per link are baked values. The id overloads first resolve the
			// link index through the main blob.
			return GetLinkDirectionByLinkIndex(GetGateLinkIndex(linkId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float3 GetLinkDirectionByLinkIndex(int linkIndex) {
			return this._racingLineBakedDataBlobReference.Value.linksDirectionsData.linksDirections[linkIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetLinkDistance(RacingLineGateLinkId linkId) {
			return GetLinkDistanceByLinkIndex(GetGateLinkIndex(linkId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetLinkDistanceByLinkIndex(int linkIndex) {
			return this._racingLineBakedDataBlobReference.Value.linksDistancesData.linksDistances[linkIndex];
		}

		//Racing line
		//Normalized Distances
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetNormalizedDistance(RacingLineGateId gateId) {
			return GetNormalizedDistanceFromGateIndex(GetGateIndex(gateId));
		}

		/// <summary>
		/// float.MinValue marks missing baked data; callers comparing distances should test for
		/// this value before using the result.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetNormalizedDistanceFromGateIndex(int gateIndex) {
			if ( this._racingLineBakedDataBlobReference.IsCreated ) {
				return this._racingLineBakedDataBlobReference.Value.GetNormalizedDistanceFromGateIndex(gateIndex);
			}

			return float.MinValue;
		}

		//Racing line
		//Normalized route distances
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetNormalizedRouteDistance(RacingLineRouteId routeId, RacingLineGateId gateId) {
			return GetNormalizedRouteDistanceFromGateIndex(GetRouteIndex(routeId), GetGateIndex(gateId));
		}

		/// <summary>
		/// The value is looked up per route and gate pair; float.MinValue is returned when baked
		/// data is missing.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetNormalizedRouteDistanceFromGateIndex(int routeIndex, int gateIndex) {
			if ( this._racingLineBakedDataBlobReference.IsCreated ) {
				return this._racingLineBakedDataBlobReference.Value
					.GetNormalizedRouteDistanceFromGateIndex(routeIndex, gateIndex);
			}

			return float.MinValue;
		}

		//Racing line
		//Normalized distance from link
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetStartNormalizedDistanceFromLink(RacingLineGateLinkId linkId) {
			return GetStartNormalizedDistanceFromLinkIndex(GetGateLinkIndex(linkId));
		}

		/// <summary>
		/// Both blobs are checked because the start gate index comes from the main blob and the
		/// distance from the baked one. Example: if link index 3 starts at gate index 2, the result
		/// is the baked normalized distance of gate 2.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetStartNormalizedDistanceFromLinkIndex(int linkIndex) {
			if ( this._racingLineBakedDataBlobReference.IsCreated
			     && this._racingLineBlobReference.IsCreated ) {
				var startGateIndex = this._racingLineBlobReference.Value
					.GetGateLinkStartGateIndexFromLinkIndex(linkIndex);
				return this._racingLineBakedDataBlobReference.Value.GetNormalizedDistanceFromGateIndex(
					startGateIndex);
			}

			return float.MinValue;
		}

		/// <summary>
		/// The id/index conversions and next/previous steps are not gated by
		/// IsCheckpointDataInitialized, unlike the Is and TryGet checkpoint methods further down.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetCheckpointIndexFromId(CheckpointId checkpointId) {
			return _checkpointsBlobReference.Value.GetCheckpointIndexFromId(checkpointId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CheckpointId GetCheckpointIdFromIndex(int checkpointIndex) {
			return _checkpointsBlobReference.Value.GetCheckpointIdFromIndex(checkpointIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetNextCheckpointIndex(int currentCheckpointIndex) {
			return _checkpointsBlobReference.Value.GetNextCheckpointIndex(currentCheckpointIndex);
		}

		/// <summary>
		/// Three steps: id to index, index to the next index as the blob defines it, then that
		/// index back to an id. Example: if the current id maps to index 4 and the blob's next
		/// index after 4 is 5, the id at index 5 is returned.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CheckpointId GetNextCheckpointId(CheckpointId currentCheckpointId) {
			var currentCheckpointIndex = GetCheckpointIndexFromId(currentCheckpointId);
			var nextCheckpointIndex = GetNextCheckpointIndex(currentCheckpointIndex);
			return GetCheckpointIdFromIndex(nextCheckpointIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal CheckpointId GetPreviousCheckpointId(CheckpointId currentCheckpointId) {
			var currentCheckpointIndex = GetCheckpointIndexFromId(currentCheckpointId);
			var previousCheckpointIndex = GetPreviousCheckpointIndex(currentCheckpointIndex);
			return GetCheckpointIdFromIndex(previousCheckpointIndex);
		}

		/// <summary>
		/// Private helper, used here by GetPreviousCheckpointId.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private int GetPreviousCheckpointIndex(int currentCheckpointIndex) {
			return _checkpointsBlobReference.Value.GetPreviousCheckpointIndex(currentCheckpointIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool HasCheckpointsData() {
			return _checkpointsBlobReference.IsCreated;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsCheckpointDataInitialized() {
			return _checkpointsBlobReference.IsCreated && _checkpointsBlobReference.Value.IsInitialized;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetCheckpointPlane(int checkpointIndex, out Plane checkpointPlane) {
			// When checkpoint data is not initialized, this returns false with a default Plane;
			// otherwise the blob decides the result and sets the plane.
			if ( IsCheckpointDataInitialized() ) {
				return _checkpointsBlobReference.Value.TryGetCheckpointPlane(checkpointIndex, out checkpointPlane);
			}

			checkpointPlane = default(Plane);
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetCheckpointRegistrationData(int checkpointIndex,
		                                             out RacingLineRegistrationData racingLineRegistrationData) {
			// Same pattern as the plane getter, with RacingLineRegistrationData.NULL as the
			// fallback output.
			if ( IsCheckpointDataInitialized() ) {
				return _checkpointsBlobReference.Value.TryGetCheckpointRegistrationData(checkpointIndex,
					out racingLineRegistrationData);
			}

			racingLineRegistrationData = RacingLineRegistrationData.NULL;
			return false;
		}

		/// <summary>
		/// Internal and unguarded: reads the checkpoints blob directly, as
		/// GetCheckpointDistanceFromStart does.
		/// </summary>
		internal float3 GetCheckpointPosition(int checkpointIndex) {
			return _checkpointsBlobReference.Value.GetCheckpointPosition(checkpointIndex);
		}

		internal float GetCheckpointDistanceFromStart(int checkpointIndex) {
			return _checkpointsBlobReference.Value.GetCheckpointDistanceFromStart(checkpointIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsStartCheckpoint(CheckpointId crossedCheckpointId) {
			// The && short-circuits, so the blob is only dereferenced once checkpoint data is
			// initialized; otherwise the result is false.
			return IsCheckpointDataInitialized() && _checkpointsBlobReference.Value.IsStartCheckpoint(crossedCheckpointId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsEndCheckpoint(CheckpointId crossedCheckpointId) {
			return IsCheckpointDataInitialized() && _checkpointsBlobReference.Value.IsEndCheckpoint(crossedCheckpointId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsStartCheckpointFromIndex(int crossedCheckpointIndex) {
			return IsCheckpointDataInitialized() && _checkpointsBlobReference.Value.IsStartCheckpointFromIndex(crossedCheckpointIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsEndCheckpointFromIndex(int crossedCheckpointIndex) {
			return IsCheckpointDataInitialized() && _checkpointsBlobReference.Value.IsEndCheckpointFromIndex(crossedCheckpointIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRegistrationData GetStartCheckpointRegistrationData() {
			// Returns NULL when checkpoint data is not initialized.
			if(IsCheckpointDataInitialized()) {
				return _checkpointsBlobReference.Value.GetStartCheckpointRegistrationData();
			}

			return RacingLineRegistrationData.NULL;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRegistrationData GetEndCheckpointRegistrationData() {
			if(IsCheckpointDataInitialized()) {
				return _checkpointsBlobReference.Value.GetEndCheckpointRegistrationData();
			}

			return RacingLineRegistrationData.NULL;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsNextCheckpoint(CheckpointId checkpointId, CheckpointId potentialNextCheckpointId) {
			// Returns false, not an error, when checkpoint data is not initialized.
			return IsCheckpointDataInitialized() && _checkpointsBlobReference.Value.IsNextCheckpoint(checkpointId, 
				potentialNextCheckpointId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsPreviousCheckpoint(CheckpointId checkpointId, CheckpointId potentialPreviousCheckpointId) {
			return IsCheckpointDataInitialized() && _checkpointsBlobReference.Value.IsPreviousCheckpoint(checkpointId, potentialPreviousCheckpointId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetMainRouteLength() {
			// Resolves the main route id, then its index, then reads the baked routesLengths
			// entry.
			return GetRouteLength(GetMainRouteId());
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetRouteLength(RacingLineRouteId routeId) {
			return GetRouteLengthByIndex(GetRouteIndex(routeId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetRouteLengthByIndex(int routeIndex) {
			// Reads the baked blob without an IsCreated check.
			return this._racingLineBakedDataBlobReference.Value.routesLengthsData.routesLengths[routeIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetCurvatureRadiusFromGateLinkIndex(int linkIndex) {
			// Link-based counterpart of the zone curvature getter, with the same 100000 fallback.
			if ( this._racingLineBakedDataBlobReference.IsCreated ) {
				return this._racingLineBakedDataBlobReference.Value.GetCurvatureRadiusFromGateLinkIndex(linkIndex);
			}

			return 1000.0f * 100.0f;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetCurvatureRadiusSignCoefFromGateLinkIndex(int linkIndex) {
			// Returns 1.0 when baked data is missing, matching the zone sign-coefficient fallback.
			if ( this._racingLineBakedDataBlobReference.IsCreated ) {
				return this._racingLineBakedDataBlobReference.Value
					.GetCurvatureRadiusSignCoefFromGateLinkIndex(linkIndex);
			}

			return 1.0f;
		}
	}
}
