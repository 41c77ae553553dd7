/*
 * Builds and owns the Unity DOTS blob assets for one racing line: a source RacingLineBlob that it
 * may or may not own, a baked-data blob derived from that source, and a checkpoints blob. The
 * constructors store the source blob and, unless told not to, bake right away. The checkpoint
 * overload chains to the first constructor, so baking always runs before SetCheckpoints. Baking
 * runs a fixed chain of steps on one BlobBuilder, and arrays written by earlier steps (gate
 * normals, link lengths, route lengths, normalized gate distances) feed later ones. Building the
 * checkpoints blob registers each checkpoint against a RacingLine wrapped around this container,
 * and bumps Version when it succeeds.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS.Mathematics;
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>
    /// Holds persistent blob allocations, so Delete must be called to release them. Delete frees
    /// the baked and checkpoints blobs in every case, and the source blob only when this container
    /// owns it.
    /// </summary>
    public class RacingLineDataContainer : IDeletable
    {
        #region PROPERTIES
        public int Id => _id;
        /// <summary>
        /// Starts at 0 and goes up by one each time a checkpoints blob is fully built and stored.
        /// Readers can compare it to a cached value to detect that the checkpoints were rebuilt.
        /// </summary>
        public int Version => _version;

        internal BlobAssetReference<RacingLineBlob> RacingLineBlobReference => _racingLineBlobReference;
        public BlobAssetReference<RacingLineBakedDataBlob> RacingLineBakedDataBlobReference => _racingLineBakedDataBlobReference;
        public BlobAssetReference<CheckpointsBlob> CheckpointsBlobReference => _checkpointsBlobReference;
        #endregion


        #region FIELDS
        private int _id = -1;
        private int _version;

        private BlobAssetReference<RacingLineBlob> _racingLineBlobReference = BlobAssetReference<RacingLineBlob>.Null;
        /// <summary>
        /// When false, Delete leaves the source blob alone and whoever supplied it stays
        /// responsible for disposing it.
        /// </summary>
        private bool _isRacingLineBlobOwner;
        private BlobAssetReference<RacingLineBakedDataBlob> _racingLineBakedDataBlobReference = BlobAssetReference<RacingLineBakedDataBlob>.Null;
        private BlobAssetReference<CheckpointsBlob> _checkpointsBlobReference = BlobAssetReference<CheckpointsBlob>.Null;
        #endregion


        #region CONSTRUCTORS
        /// <summary>
        /// With bakeData false, the baked reference stays Null until CreateRacingBakedDataBlob is
        /// called explicitly.
        /// </summary>
        internal RacingLineDataContainer(int id, BlobAssetReference<RacingLineBlob> racingLineBlob, bool isRacingLineBlobOwner, bool bakeData = true)
        {
            _id = id;
            _racingLineBlobReference = racingLineBlob;
            _isRacingLineBlobOwner = isRacingLineBlobOwner;

            if (bakeData)
                CreateRacingBakedDataBlob();
        }

        /// <summary>
        /// The chained constructor runs first, so when bakeData is true the baked blob exists
        /// before the checkpoints are registered. A null or empty array leaves the checkpoints blob
        /// Null.
        /// </summary>
        internal RacingLineDataContainer(int id, BlobAssetReference<RacingLineBlob> racingLineBlob, bool isRacingLineBlobOwner, Checkpoint[] checkpoints, bool bakeData = true) : this(id, racingLineBlob, isRacingLineBlobOwner, bakeData)
        {
            SetCheckpoints(checkpoints);
        }
        #endregion


        #region METHODS
        /// <summary>
        /// Each blob is disposed only if it was created. The source blob additionally requires the
        /// ownership flag, so a borrowed source blob survives this call.
        /// </summary>
        public void Delete()
        {
            if (_racingLineBlobReference.IsCreated && _isRacingLineBlobOwner)
                _racingLineBlobReference.Dispose();
            if (_racingLineBakedDataBlobReference.IsCreated)
                _racingLineBakedDataBlobReference.Dispose();
            if (_checkpointsBlobReference.IsCreated)
                _checkpointsBlobReference.Dispose();

        }

        /// <summary>
        /// The order of the steps matters because of what they hand on. Gate normals feed link and
        /// zone curvature. Link distances feed route lengths and both normalized-distance steps.
        /// Route lengths feed both normalized-distance steps. Normalized gate distances feed the
        /// zone data. Moving a consumer above its producer would give it the default, unallocated
        /// array declared here.
        /// </summary>
        public void CreateRacingBakedDataBlob()
        {
            // Beware that capacity is important! Allocator can fail if there is not enough space pre-allocated.
            BlobBuilder builder = new BlobBuilder(Allocator.Temp, 1024 * 64);

            ref RacingLineBakedDataBlob root = ref builder.ConstructRoot<RacingLineBakedDataBlob>();

            // Compute and bake gates normals
            BlobBuilderArray<float3> normalsArray = default;
            BakeGatesData(ref builder, ref root, _racingLineBlobReference, out normalsArray);

            // Compute links distances (and directions at the same time)
            BlobBuilderArray<float> distancesArray = default;
            BakeGateLinksData(ref builder, ref root, _racingLineBlobReference, out distancesArray);

            // Compute routes lengths
            BlobBuilderArray<float> routesDistancesArray = default;
            BakeRoutesDistanceData(ref builder, ref root, _racingLineBlobReference, ref distancesArray, out routesDistancesArray);

            // Compute normalized gates distances from origin
            BlobBuilderArray<float> gatesNormalizedDistancesArray = default;
            BakeGatesNormalizedDistanceData(ref builder, ref root, _racingLineBlobReference, ref distancesArray, ref routesDistancesArray, out gatesNormalizedDistancesArray);

            // Compute distances between gate to racing line start.
            BakeRouteGatesNormalizedDistanceData(ref builder, ref root, _racingLineBlobReference, ref distancesArray, ref routesDistancesArray);

            // Compute links curvature
            BakeLinksCurvatureRadius(ref builder, ref root, _racingLineBlobReference, ref normalsArray);

            // Compute for each link, what are the forward and backward route connections
            BakeRouteLinkConnectionsData(ref builder, ref root, _racingLineBlobReference);

            // Compute for each link, the additional forward and backward route connections if it is an intersection.
            BakeLinkAdditionalConnectionsData(ref builder, ref root, _racingLineBlobReference);

            // Compute the normalized distances between the datapoints and the closest gate
            BakeDataPointsData(ref builder, ref root, _racingLineBlobReference);

            // Compute the zones properties
            BakeZoneData(ref builder, ref root, _racingLineBlobReference, ref normalsArray, ref gatesNormalizedDistancesArray);

            // Create the blob
            BlobAssetReference<RacingLineBakedDataBlob> reference = builder.CreateBlobAssetReference<RacingLineBakedDataBlob>(Allocator.Persistent);
            // CreateBlobAssetReference copies the built data into its own Persistent allocation,
            // so the Temp builder can be released right away.
            builder.Dispose();
            _racingLineBakedDataBlobReference = reference;
        }

        /// <summary>
        /// Null or empty input returns early: any existing checkpoints blob is kept and Version
        /// does not change. Otherwise the blob is rebuilt, and CheckpointException can propagate
        /// from the registration steps.
        /// </summary>
        public void SetCheckpoints(Checkpoint[] checkpoints)
        {
            if (checkpoints == null || checkpoints.Length == 0)
                return;

            // Create checkpoints blob
            CreateCheckpointsDataBlob(checkpoints);
        }
        #endregion

        #region PRIVATE METHODS
        #region BAKING
        /// <summary>
        /// Each gate normal is normalize(cross(right, up)). For example, right (1,0,0) and up
        /// (0,1,0) give (0,0,1). The array is indexed by gate index, which is how the curvature and
        /// zone steps read it.
        /// </summary>
        private void BakeGatesData(ref BlobBuilder builder, ref RacingLineBakedDataBlob root, BlobAssetReference<RacingLineBlob> racingLineBlobReference, out BlobBuilderArray<float3> normalsArray)
        {
            ref RacingLineBlob racingLineBlob = ref racingLineBlobReference.Value;
            int length = racingLineBlob.GatesRightDirectionsCount;

            // Compute normals
            normalsArray = builder.Allocate(ref root.gatesNormalsData.gatesNormals, length);
            for (int i = 0; i < length; i++)
            {
                float3 gateRightDirection = racingLineBlob.GetGateRightDirectionFromIndex(i);
                float3 gateUpDirection = racingLineBlob.GetGateUpDirectionFromIndex(i);
                normalsArray[i] = math.normalize(math.cross(gateRightDirection, gateUpDirection));
            }
        }

        /// <summary>
        /// Each link gets its unit direction and its length, from its from-gate position to its
        /// to-gate position. For example, (0,0,0) to (3,4,0) gives distance 5 and direction
        /// (0.6,0.8,0).
        /// </summary>
        private void BakeGateLinksData(ref BlobBuilder builder, ref RacingLineBakedDataBlob root, BlobAssetReference<RacingLineBlob> racingLineBlobReference, out BlobBuilderArray<float> distancesArray)
        {
            ref RacingLineBlob racingLineBlob = ref racingLineBlobReference.Value;

            int length = racingLineBlob.GatesLinksCount;
            // For each link, compute the distance and direction between the gates
            BlobBuilderArray<float3> directionsArray = builder.Allocate(ref root.linksDirectionsData.linksDirections, length);
            distancesArray = builder.Allocate(ref root.linksDistancesData.linksDistances, length);
            for (int i = 0; i < length; i++)
            {
                GateLinksPosition positions = racingLineBlob.GetGateLinkPositionsFromIndex(i);

                float3 direction = positions.toGatePosition - positions.fromGatePosition;
                float distance = math.length(direction);

                directionsArray[i] = direction / distance;
                distancesArray[i] = distance;
            }
        }

        /// <summary>
        /// A route's length is the sum of link distances over the inclusive link index range from
        /// its first link to its last. This relies on a route's links being stored contiguously.
        /// For example, links 2..4 with lengths 5, 3 and 2 give 10.
        /// </summary>
        private void BakeRoutesDistanceData(ref BlobBuilder builder, ref RacingLineBakedDataBlob root, BlobAssetReference<RacingLineBlob> racingLineBlobReference, ref BlobBuilderArray<float> distancesArray, out BlobBuilderArray<float> routesDistancesArray)
        {
            ref RacingLineBlob racingLineBlob = ref racingLineBlobReference.Value;

            int length = racingLineBlob.RoutesCount;
            routesDistancesArray = builder.Allocate(ref root.routesLengthsData.routesLengths, length);

            for (int i = 0; i < length; i++)
            {
                RacingLineGateLinkIds gateLinkIds = racingLineBlob.GetRouteGatesLinksIdsFromIndex(i);

                int fromGateLinkIndex = racingLineBlob.GetGateLinkIndex(gateLinkIds.fromGateLinkId);
                int toGateLinkIndex = racingLineBlob.GetGateLinkIndex(gateLinkIds.toGateLinkId);

                float distance = 0;
                for (int j = fromGateLinkIndex; j <= toGateLinkIndex; j++)
                {
                    distance += distancesArray[j];
                }
                routesDistancesArray[i] = distance;
            }
        }

        /// <summary>
        /// Gives every gate a position on the main route's scale, from 0 to 1. Gates on the main
        /// route get their cumulative distance divided by its length. Gates on other routes are
        /// mapped proportionally between the main-route values of that route's start and end gates,
        /// so those two gates must already hold values when the route is processed.
        /// </summary>
        private void BakeGatesNormalizedDistanceData(ref BlobBuilder builder, ref RacingLineBakedDataBlob root, BlobAssetReference<RacingLineBlob> racingLineBlobReference, ref BlobBuilderArray<float> distancesArray, ref BlobBuilderArray<float> routesDistancesArray, out BlobBuilderArray<float> gatesNormalizedDistancesArray)
        {
            ref RacingLineBlob racingLineBlob = ref racingLineBlobReference.Value;

            int length = racingLineBlob.GatesPositionsCount;
            gatesNormalizedDistancesArray = builder.Allocate(ref root.gatesNormalizedDistancesData.gatesNormalizedDistance, length);

            // Compute the distances from the racing line
            // First, we compute along the main route, that is to say the first added route. We assume that other routes are relative to it.

            // base data of main route
            int mainRouteIndex = racingLineBlob.GetMainRouteIndex();
            float mainRouteLength = routesDistancesArray[mainRouteIndex];
            RacingLineGateLinkIds mainRouteGateLinksIds = racingLineBlob.GetRouteGatesLinksIdsFromIndex(mainRouteIndex);
            int mainRouteFromGateLinkIndex = racingLineBlob.GetGateLinkIndex(mainRouteGateLinksIds.fromGateLinkId);
            int mainRouteToGateLinkIndex = racingLineBlob.GetGateLinkIndex(mainRouteGateLinksIds.toGateLinkId);

            // Initialize the origin to 0
            int originGateIndex = racingLineBlob.GetGateIndex(racingLineBlob.GetGateLinkGatesIdsFromIndex(mainRouteFromGateLinkIndex).fromGateId);
            // The main route's loop below stops before the last link. For a looping route, that
            // last link ends at this origin gate, so the origin keeps 0 instead of being set to 1.
            gatesNormalizedDistancesArray[originGateIndex] = 0;

            float distanceAlongMainRoute = 0;
            // Compute distance alongside the main route. Give the normalized distance
            for (int i = mainRouteFromGateLinkIndex; i < mainRouteToGateLinkIndex; i++)
            {
                GateLinkGatesIds gateLinkGatesIds = racingLineBlob.GetGateLinkGatesIdsFromIndex(i);

                int toGateIndex = racingLineBlob.GetGateIndex(gateLinkGatesIds.toGateId);

                distanceAlongMainRoute += distancesArray[i];

                // For example, main-route links of 2, 3 and 5 (total 10) give the successive
                // to-gates 0.2 and 0.5. A non-looping route then sets its final gate to 1 below.
                gatesNormalizedDistancesArray[toGateIndex] = (distanceAlongMainRoute / mainRouteLength);
            }
            // If main route is not looping, we still have one last gate to compute.
            if (racingLineBlob.IsRouteLoopingFromIndex(mainRouteIndex) == false)
            {
                GateLinkGatesIds lastGatesIds = racingLineBlob.GetGateLinkGatesIdsFromIndex(mainRouteToGateLinkIndex);

                int lastGateIndex = racingLineBlob.GetGateIndex(lastGatesIds.toGateId);
                gatesNormalizedDistancesArray[lastGateIndex] = 1;
            }

            // Second, for each route which is not the main one, we compute directly on the main route.
            int totalRoutesCount = racingLineBlob.RoutesCount;
            // This pass maps each other route onto the main route without recomputing the main
            // route's own gates.
            for (int i = 0; i < totalRoutesCount; i++)
            {
                if (i == mainRouteIndex)
                    continue;

                // base data of other route, for readability better to declare them here!
                float otherRouteLength = routesDistancesArray[i];
                RacingLineGateLinkIds otherRouteGateLinksIds = racingLineBlob.GetRouteGatesLinksIdsFromIndex(i);
                int otherRouteFromGateLinkIndex = racingLineBlob.GetGateLinkIndex(otherRouteGateLinksIds.fromGateLinkId);
                int otherRouteToGateLinkIndex = racingLineBlob.GetGateLinkIndex(otherRouteGateLinksIds.toGateLinkId);
                GateLinkGatesIds gateLinkGatesIdsFromMainRoute = racingLineBlob.GetGateLinkGatesIdsFromIndex(otherRouteFromGateLinkIndex);
                int fromOtherRouteGateIndex = racingLineBlob.GetGateIndex(gateLinkGatesIdsFromMainRoute.fromGateId);
                GateLinkGatesIds gateLinkGatesIds = racingLineBlob.GetGateLinkGatesIdsFromIndex(otherRouteToGateLinkIndex);
                int toOtherRouteGateIndex = racingLineBlob.GetGateIndex(gateLinkGatesIds.toGateId);

                // Despite its name, this is a distance in main-route units: the start gate's
                // normalized value multiplied by mainRouteLength. The next value is computed the
                // same way for the end gate.
                float normalizedDistanceFromOrigin = gatesNormalizedDistancesArray[fromOtherRouteGateIndex] * mainRouteLength;

                // Compute the distance from origin at the end of the route
                float normalizedDistanceToEndGateFromOrigin = gatesNormalizedDistancesArray[toOtherRouteGateIndex] * mainRouteLength;
                float distanceBetweenGatesOnMainRoute;
                // A start past the end means the route crosses the main route's origin, so the
                // span wraps. For example, with length 100, start 90 and end 10 give 10 - (90 -
                // 100) = 20.
                if(normalizedDistanceFromOrigin > normalizedDistanceToEndGateFromOrigin)
                    distanceBetweenGatesOnMainRoute = normalizedDistanceToEndGateFromOrigin - (normalizedDistanceFromOrigin - mainRouteLength);
                else
                    distanceBetweenGatesOnMainRoute = normalizedDistanceToEndGateFromOrigin - normalizedDistanceFromOrigin;

                // Scales distances along the other route onto the main-route span. Continuing the
                // example, a 40-unit route over a 20-unit span gives kCoef 0.5.
                float kCoef = distanceBetweenGatesOnMainRoute / otherRouteLength;
                float distanceAlongOtherRoute = 0f;
                // The exclusive upper bound skips the route's last link, so its end gate keeps the
                // main-route value it already had.
                for (int j = otherRouteFromGateLinkIndex; j < otherRouteToGateLinkIndex; j++)
                {
                    GateLinkGatesIds gateLinkGatesIdsToSet = racingLineBlob.GetGateLinkGatesIdsFromIndex(j);

                    int toGateIndex = racingLineBlob.GetGateIndex(gateLinkGatesIdsToSet.toGateId);

                    distanceAlongOtherRoute += distancesArray[j];

                    // The modulo wraps positions past the main route's end back toward 0. For
                    // example, 90 + 20 * 0.5 = 100 becomes 0.
                    float distanceFromHere = (normalizedDistanceFromOrigin + distanceAlongOtherRoute * kCoef) % mainRouteLength;
                    gatesNormalizedDistancesArray[toGateIndex] = distanceFromHere / mainRouteLength;
                }
            }
        }

        /// <summary>
        /// For every route, stores an array over all gates holding each gate's normalized distance
        /// along that route alone. Here 0 is the route's first gate and 1 is its end.
        /// </summary>
        private void BakeRouteGatesNormalizedDistanceData(ref BlobBuilder builder, ref RacingLineBakedDataBlob root, BlobAssetReference<RacingLineBlob> racingLineBlobReference, ref BlobBuilderArray<float> distancesArray, ref BlobBuilderArray<float> routesDistancesArray)
        {
            ref RacingLineBlob racingLineBlob = ref racingLineBlobReference.Value;
            int gatesNormalizedDistancesLength = racingLineBlob.GatesPositionsCount;
            int routesLength = racingLineBlob.RoutesCount;

            BlobBuilderArray<RacingLineRouteToGateNormalizedDistances> routesToGatesNormalizedDistances = builder.Allocate(ref root.routeGatesNormalizedDistancesData.gatesNormalizedDistance, routesLength);

            for (int i = 0; i < routesLength; i++)
            {
                BlobBuilderArray<float> toGatesNormalizedDistances = builder.Allocate(ref routesToGatesNormalizedDistances[i].routeToGateNormalizedDistance, gatesNormalizedDistancesLength);

                float routeTotalFloat = routesDistancesArray[i];

                // Initialize the origin to 0
                RacingLineGateLinkIds routeLinksIds = racingLineBlob.GetRouteGatesLinksIdsFromIndex(i);
                int routeFromGateLinkIndex = racingLineBlob.GetGateLinkIndex(routeLinksIds.fromGateLinkId);
                int routeToGateLinkIndex = racingLineBlob.GetGateLinkIndex(routeLinksIds.toGateLinkId);
                GateLinkGatesIds GateLinksIndices = racingLineBlob.GetGateLinkGatesIdsFromIndex(routeFromGateLinkIndex);
                int origingGateIndex = racingLineBlob.GetGateIndex(GateLinksIndices.fromGateId);

                toGatesNormalizedDistances[origingGateIndex] = 0;
                // Compute distance alongside the route. Give the normalized distance
                float distanceAlongRoute = 0f;
                // The inclusive bound includes the last link. On a looping route that link ends at
                // the origin gate, so the origin is overwritten with 1 after being set to 0 above.
                for (int j = routeFromGateLinkIndex; j <= routeToGateLinkIndex; j++)
                {
                    GateLinkGatesIds gateLinkGatesIdsToSet = racingLineBlob.GetGateLinkGatesIdsFromIndex(j);

                    int toGateIndex = racingLineBlob.GetGateIndex(gateLinkGatesIdsToSet.toGateId);
                    distanceAlongRoute += distancesArray[j];

                    toGatesNormalizedDistances[toGateIndex] = (distanceAlongRoute / routeTotalFloat);
                }
            }
        }

        /// <summary>
        /// For each route in turn, computes per link a curvature radius, angle and sign coefficient
        /// from the from-gate to the to-gate. The results are written at the link's index in the
        /// shared per-link arrays.
        /// </summary>
        private void BakeLinksCurvatureRadius(ref BlobBuilder builder, ref RacingLineBakedDataBlob root, BlobAssetReference<RacingLineBlob> racingLineBlobReference, ref BlobBuilderArray<float3> gatesNormalsArray)
        {
            ref RacingLineBlob racingLineBlob = ref racingLineBlobReference.Value;
            int length = racingLineBlob.GatesLinksCount;

            BlobBuilderArray<float> curvatureRadiusArray = builder.Allocate(ref root.linksCurvatureData.curvatureRadiusArray, length);
            BlobBuilderArray<float> curvatureAngleArray = builder.Allocate(ref root.linksCurvatureData.curvatureAngleArray, length);
            BlobBuilderArray<float> signCoefArray = builder.Allocate(ref root.linksCurvatureData.signCoefArray, length);
            // For each route
            int totalRoutesCount = racingLineBlob.RoutesCount;
            for (int routeIndex = 0; routeIndex < totalRoutesCount; routeIndex++)
            {
                // For each gate link
                RacingLineGateLinkIds gateLinkIds = racingLineBlob.GetRouteGatesLinksIdsFromIndex(routeIndex);
                int fromGateLinkIndex = racingLineBlob.GetGateLinkIndex(gateLinkIds.fromGateLinkId);
                int toGateLinkIndex = racingLineBlob.GetGateLinkIndex(gateLinkIds.toGateLinkId);

                bool isLoopingRoute = racingLineBlob.IsRouteLoopingFromIndex(routeIndex);
                // -1 means no previous gate. Only a non-looping route's first link takes the
                // gate-normal fallback below.
                int previousFromGateIndex = -1;
                if(isLoopingRoute)
                {
                    // We need to init the previous position from the last gate of the loop
                    GateLinkGatesIds lastGatesIds = racingLineBlob.GetGateLinkGatesIdsFromIndex(toGateLinkIndex);
                    // On a looping route the first link's predecessor is the last link, so its
                    // from-gate seeds the tangent.
                    previousFromGateIndex = racingLineBlob.GetGateIndex(lastGatesIds.fromGateId);
                }

                for (int linkGateLinkIndex = fromGateLinkIndex; linkGateLinkIndex <= toGateLinkIndex; linkGateLinkIndex++)
                {
                    GateLinkGatesIds gateLinkGatesIds = racingLineBlob.GetGateLinkGatesIdsFromIndex(linkGateLinkIndex);

                    int fromGateIndex = racingLineBlob.GetGateIndex(gateLinkGatesIds.fromGateId);
                    int toGateIndex = racingLineBlob.GetGateIndex(gateLinkGatesIds.toGateId);

                    float3 firstPosition = racingLineBlob.GetGatePositionFromIndex(fromGateIndex);
                    float3 secondPosition = racingLineBlob.GetGatePositionFromIndex(toGateIndex);

                    float3 firstTangent;
                    if(previousFromGateIndex>=0)
                    {
                        float3 previousGatePosition = racingLineBlob.GetGatePositionFromIndex(previousFromGateIndex);
                        // The tangent at the from-gate comes from its neighbours on both sides:
                        // the previous gate and the to-gate.
                        firstTangent = MathUtils.ComputeTangent(firstPosition, previousGatePosition, secondPosition);
                    }
                    else
                    {
                        firstTangent = gatesNormalsArray[fromGateIndex];
                    }

                    // The tangent used at the to-gate end is read from the from-gate's up
                    // direction, as indexed here.
                    float3 secondTangent = racingLineBlob.GetGateUpDirectionFromIndex(fromGateIndex);

                    float curvatureRadius = MathUtils.ComputeCurvatureRadius(firstPosition, math.normalize(firstTangent), secondPosition, math.normalize(secondTangent), out float signCoef, out float angle);

                    curvatureRadiusArray[linkGateLinkIndex] = math.clamp(curvatureRadius, -100000, 100000); // Clamping to avoid Inf and 0 values which can lead to NaN
                    curvatureAngleArray[linkGateLinkIndex] = angle;
                    signCoefArray[linkGateLinkIndex] = signCoef;

                    // Carries this link's from-gate forward, so the next link's tangent uses it as
                    // the previous point.
                    previousFromGateIndex = fromGateIndex;
                }
            }   
        }

        /// <summary>
        /// Records, for each route, one forward and one backward connecting link. It also flags
        /// every link found as a junction in a per-link intersection table.
        /// </summary>
        private void BakeRouteLinkConnectionsData(ref BlobBuilder builder, ref RacingLineBakedDataBlob root, BlobAssetReference<RacingLineBlob> racingLineBlobReference)
        {
            ref RacingLineBlob racingLineBlob = ref racingLineBlobReference.Value;

            int routesLength = racingLineBlob.RoutesCount;
            int linksLength = racingLineBlob.GatesLinksCount;

            BlobBuilderArray<RacingLineGateLinkId> forwardRouteLinkConnectionsArray = builder.Allocate(ref root.routeLinksConnectionData.forwardLinkConnections, routesLength);
            BlobBuilderArray<RacingLineGateLinkId> backwardRouteLinkConnections = builder.Allocate(ref root.routeLinksConnectionData.backwardLinkConnections, routesLength);
            // Sized per link rather than per route. Entries become true only when one of the
            // searches below matches.
            BlobBuilderArray<bool> IsLinkAnIntersection = builder.Allocate(ref root.routeLinksConnectionData.IsLinkAnIntersection, linksLength);
            // init all link to not be an intersection
            for(int i = 0; i < linksLength; i++)
            {
                IsLinkAnIntersection[i] = false;
            }
            // take for each route the first link, and find the links connected to the first link. This is the link on which the route continue.
            // we can do it because each route will have an entire path of links.
            for (int routeIndex = 0; routeIndex < routesLength; routeIndex++)
            {
                RacingLineGateLinkIds linkIds = racingLineBlob.GetRouteGatesLinksIdsFromIndex(routeIndex);

                // in a closed pathway we only have one link ids
                if (racingLineBlob.IsRouteLoopingFromIndex(routeIndex))
                {
                    // A looping route connects to itself: its last link leads forward and its
                    // first link leads backward.
                    forwardRouteLinkConnectionsArray[routeIndex] = linkIds.toGateLinkId;
                    backwardRouteLinkConnections[routeIndex] = linkIds.fromGateLinkId;
                }
                else
                {
                    RacingLineRouteConnection connectionRouteId = racingLineBlob.GetRouteConnectionFromIndex(routeIndex);

                    int fromGateLinkIndex = racingLineBlob.GetGateLinkIndex(linkIds.fromGateLinkId);
                    RacingLineGateId firstGateLinkFromGateId = racingLineBlob.GetGateLinkGatesIdsFromIndex(fromGateLinkIndex).fromGateId;
                    RacingLineRouteId fromRouteId = connectionRouteId.fromRouteId;
                    RacingLineRoute fromRoute = racingLineBlob.GetRoute(fromRouteId);

                    // at the start of the route, the connection is in the backward zone
                    // find in the route at which the connection is doing a backward connection I mean from the end !
                    for (int i = fromRoute.fromGateLinkId.value; i < fromRoute.toGateLinkId.value; i++)
                    {
                        if(racingLineBlob.GetGateLinkGatesIdsFromIndex(i).toGateId == firstGateLinkFromGateId)
                        {
                            IsLinkAnIntersection[i] = true;
                            forwardRouteLinkConnectionsArray[routeIndex] = new RacingLineGateLinkId(i);
                            break;
                        }
                    }

                    // Repeats the search at the route's far end: a link of the to-route whose
                    // from-gate is this route's last gate is stored in the backward array.
                    int toGateLinkIndex = racingLineBlob.GetGateLinkIndex(linkIds.toGateLinkId);
                    RacingLineGateId lastToGateIndex = racingLineBlob.GetGateLinkGatesIdsFromIndex(toGateLinkIndex).toGateId;
                    RacingLineRouteId toRouteId = connectionRouteId.toRouteId;
                    RacingLineRoute toRoute = racingLineBlob.GetRoute(toRouteId);

                    // find the first intersection linkid from the toRoute
                    for (int j = toRoute.fromGateLinkId.value; j < toRoute.toGateLinkId.value; j++)
                    {
                        if(racingLineBlob.GetGateLinkGatesIdsFromIndex(j).fromGateId == lastToGateIndex)
                        {
                            IsLinkAnIntersection[j] = true;
                            backwardRouteLinkConnections[routeIndex] = new RacingLineGateLinkId(j);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares every link with every other link, which is quadratic in the link count. A
        /// forward connection is any link whose from-gate is this link's to-gate, and a backward
        /// connection is any link whose to-gate is this link's from-gate. For example, with A
        /// (g1→g2), B (g2→g3) and C (g2→g4), A's forward list is {B, C} and B's backward list is
        /// {A}.
        /// </summary>
        private void BakeLinkAdditionalConnectionsData(ref BlobBuilder builder, ref RacingLineBakedDataBlob root, BlobAssetReference<RacingLineBlob> racingLineBlobReference)
        {
            ref RacingLineBlob racingLineBlob = ref racingLineBlobReference.Value;

            int linksLength = racingLineBlob.GatesLinksCount;

            BlobBuilderArray<BlobArray<RouteLinkConnection>> linkAdditionalConnections = builder.Allocate(ref root.routeLinksConnectionData.linkAdditionalForwardConnections, linksLength);
            BlobBuilderArray<BlobArray<RouteLinkConnection>> linkAdditionalBackwardConnections = builder.Allocate(ref root.routeLinksConnectionData.linkAdditionalBackwardConnections, linksLength);

            // Both Temp lists are reused for every link and are cleared at the start of each
            // iteration. They are disposed once at the end.
            NativeList<RouteLinkConnection> tmpForwardConnectionList = new NativeList<RouteLinkConnection>(Allocator.Temp);
            NativeList<RouteLinkConnection> tmpBackwardConnection = new NativeList<RouteLinkConnection>(Allocator.Temp);

            for (int i = 0; i < linksLength; i++)
            {
                tmpForwardConnectionList.Clear();
                tmpBackwardConnection.Clear();

                GateLinkGatesIds currentGateIds = racingLineBlob.GetGateLinkGatesIdsFromIndex(i);

                for (int j = 0; j < linksLength; j++)
                {
                    GateLinkGatesIds searchIds = racingLineBlob.GetGateLinkGatesIdsFromIndex(j);

                    if (currentGateIds.toGateId == searchIds.fromGateId)
                    {
                        RacingLineGateLinkId linkId = new RacingLineGateLinkId(j);
                        // The route id is whatever TryGetRouteIdFromLink writes to its out
                        // parameter.
                        racingLineBlob.TryGetRouteIdFromLink(linkId, out RacingLineRouteId routeId);
                        RouteLinkConnection routeLinkConnection = new RouteLinkConnection()
                        {
                            link = linkId,
                            route = routeId,
                        };
                        tmpForwardConnectionList.Add(routeLinkConnection);
                    }
                    if (currentGateIds.fromGateId == searchIds.toGateId)
                    {
                        RacingLineGateLinkId linkId = new RacingLineGateLinkId(j);
                        racingLineBlob.TryGetRouteIdFromLink(linkId, out RacingLineRouteId routeId);
                        RouteLinkConnection routeLinkConnection = new RouteLinkConnection()
                        {
                            link = linkId,
                            route = routeId,
                        };
                        tmpBackwardConnection.Add(routeLinkConnection);
                    }
                }

                // Each per-link blob array is sized exactly to the number of matches found, so a
                // link with no connections gets an empty array.
                BlobBuilderArray<RouteLinkConnection> forwardArray = builder.Allocate(ref linkAdditionalConnections[i], tmpForwardConnectionList.Length);
                for (int j = 0; j < tmpForwardConnectionList.Length; j++)
                    forwardArray[j] = tmpForwardConnectionList[j];

                BlobBuilderArray<RouteLinkConnection> backwardArray = builder.Allocate(ref linkAdditionalBackwardConnections[i], tmpBackwardConnection.Length);
                for (int j = 0; j < tmpBackwardConnection.Length; j++)
                    backwardArray[j] = tmpBackwardConnection[j];
            }

            tmpForwardConnectionList.Dispose();
            tmpBackwardConnection.Dispose();
        }

        /// <summary>
        /// Stores, per data point, how far along its link the point lies, as a fraction of the
        /// link's length.
        /// </summary>
        private void BakeDataPointsData(ref BlobBuilder builder, ref RacingLineBakedDataBlob root, BlobAssetReference<RacingLineBlob> racingLineBlobReference)
        {
            ref RacingLineBlob racingLineBlob = ref racingLineBlobReference.Value;

            int length = racingLineBlob.DataPointsCount;

            BlobBuilderArray<float> ratioOnGateLink = builder.Allocate(ref root.dataPointData.ratioOnLinkArray, length);

            for (int i = 0; i < length; i++)
            {
                RacingLineDataPoint dataPoint = racingLineBlob.GetDataPointFromIndex(i);
                // Only the upper bound is checked. A point that fails it is logged and skipped,
                // and its ratio entry is never written here.
                if (dataPoint.gateLinkId.value >= racingLineBlob.GatesLinksCount)
                {
                    UnityEngine.Debug.LogError($"datapoint {i} is not setup correctly");
                    continue;
                }

                GateLinksPosition gateLinkPositions = racingLineBlob.GetGateLinkPositionsFromIndex(racingLineBlob.GetGateLinkIndex(dataPoint.gateLinkId));

                // Projecting position on the link. Actually, for data point the projection should be insignificant.
                // The overall key point is that the width is orthogonal with both the racing line and the normal so the approximation is good as long as the normal is near the tangent
                // This is not completely the case over road surface elevation as the normal are actually oriented differently (but adequately only when elevation is nice enough)
                float gateLinkDistance = math.length(gateLinkPositions.toGatePosition - gateLinkPositions.fromGatePosition);
                // Removes the offset along the data point's normal, then takes the rest by
                // Pythagoras. For example, an offset of (6,0,2) from the from-gate with normal
                // (0,0,1) gives distance 2 and remaining sqrt(40 - 4) = 6, so a 10-unit link gives
                // ratio 0.6.
                float distance = math.abs(math.dot(math.normalize(dataPoint.normal), dataPoint.position - gateLinkPositions.fromGatePosition));
                float remaningDistance = math.sqrt(math.lengthsq(dataPoint.position - gateLinkPositions.fromGatePosition) - distance*distance);
                ratioOnGateLink[i] = remaningDistance / gateLinkDistance;

                // Values outside 0..1 or NaN are only logged. The stored ratio is kept as
                // computed.
                if (float.IsNaN(ratioOnGateLink[i]) || ratioOnGateLink[i] < 0 || ratioOnGateLink[i] > 1)
                    UnityEngine.Debug.LogError($"The computation of baked ratio was not computed correctly for datapoint {i}. Ratio={ratioOnGateLink[i]}.\n Please contact the racing line maintainer about it.");
            }
        }

        /// <summary>
        /// Fills per-zone baked data in two passes. The first pass computes a curvature from the
        /// zone's start gate to its end gate. The second pass finds the links where the zone starts
        /// and ends, its normalized length and its route.
        /// </summary>
        private void BakeZoneData(ref BlobBuilder builder, ref RacingLineBakedDataBlob root, BlobAssetReference<RacingLineBlob> racingLineBlobReference, ref BlobBuilderArray<float3> gatesNormalsArray, ref BlobBuilderArray<float> gatesNormalizedDistancesArray)
        {
            ref RacingLineBlob racingLineBlob = ref racingLineBlobReference.Value;

            int length = racingLineBlob.zonesData.Length;

            BlobBuilderArray<float> curvatureRadiusArray = builder.Allocate(ref root.zonesBakedData.curvatureRadiusArray, length);
            BlobBuilderArray<float> signCoefArray = builder.Allocate(ref root.zonesBakedData.signCoefArray, length);
            BlobBuilderArray<float> curvatureAngleInRadianArray = builder.Allocate(ref root.zonesBakedData.curvatureAngleInRadianArray, length);
            BlobBuilderArray<RacingLineRouteId> routeIdArray = builder.Allocate(ref root.zonesBakedData.routeIdArray, length);
            BlobBuilderArray<float> normalizedLengthArray = builder.Allocate(ref root.zonesBakedData.normalizedLengthArray, length);
            BlobBuilderArray<RacingLineGateLinkId> startLinkArray = builder.Allocate(ref root.zonesBakedData.startLinkArray, length);
            BlobBuilderArray<float> ratioOnStartLinkArray = builder.Allocate(ref root.zonesBakedData.ratioOnStartLinkArray, length);
            BlobBuilderArray<RacingLineGateLinkId> endLinkArray = builder.Allocate(ref root.zonesBakedData.endLinkArray, length);
            BlobBuilderArray<float> ratioOnEndLinkArray = builder.Allocate(ref root.zonesBakedData.ratioOnEndLinkArray, length);

            for (int i = 0; i < length; i++)
            {
                float3 firstPos = racingLineBlob.GetGatePosition(racingLineBlob.zonesData[i].zoneStartGateId);
                float3 firstTangent = racingLineBlob.GetGateUpDirectionFromIndex(racingLineBlob.GetGateIndex(racingLineBlob.zonesData[i].zoneStartGateId));
                float3 secondTangent = gatesNormalsArray[racingLineBlob.GetGateIndex(racingLineBlob.zonesData[i].zoneStartGateId)];
                float3 secondPos = racingLineBlob.GetGatePosition(racingLineBlob.zonesData[i].zoneEndGateId);

                float signCoef = default;
                float angle = default;
                // The local names are crossed. The start gate's normal is passed as the tangent at
                // firstPos, and the start gate's up direction as the tangent at secondPos.
                float curvatureRadius = MathUtils.ComputeCurvatureRadius(firstPos, math.normalize(secondTangent), secondPos, math.normalize(firstTangent), out signCoef, out angle);

                curvatureRadiusArray[i] = curvatureRadius;
                signCoefArray[i] = signCoef;
                curvatureAngleInRadianArray[i] = angle;
            }

            for (int i = 0; i < length; i++)
            {
                // These stay 0 if no link leaves the corresponding gate.
                float startNormalizedDistance = 0;
                float endNormalizedDistance = 0;

                // Every link is scanned. If several links leave the same gate, the last one
                // scanned wins. Because of the else-if, a zone whose start and end gates coincide
                // only gets a start link.
                for (int j = 0; j < racingLineBlob.GatesLinksCount; j++)
                {
                    RacingLineGateLinkId linkId = racingLineBlob.GetGateLinkId(j);
                    GateLinkGatesIds gates = racingLineBlob.GetGateLinkGatesIds(linkId);

                    if (gates.fromGateId == racingLineBlob.zonesData[i].zoneStartGateId)
                    {
                        startLinkArray[i] = linkId;
                        startNormalizedDistance = gatesNormalizedDistancesArray[racingLineBlob.GetGateIndex(gates.fromGateId)];
                        ratioOnStartLinkArray[i] = 0; // Starting at the beginning of the link

                    }
                    else if (gates.fromGateId == racingLineBlob.zonesData[i].zoneEndGateId)
                    {
                        endLinkArray[i] = linkId;
                        endNormalizedDistance = gatesNormalizedDistancesArray[racingLineBlob.GetGateIndex(gates.fromGateId)];
                        ratioOnEndLinkArray[i] = 0; // Ending at the beginning of the link
                    }
                }

                // Compute normalized length
                float normalizedLength = RacingLineDistancesRequests.GetMinAbsNormalizedDistance(startNormalizedDistance, endNormalizedDistance);

                normalizedLengthArray[i] = normalizedLength;

                racingLineBlob.TryGetRouteIdFromLink(startLinkArray[i], out RacingLineRouteId startRouteId);
                racingLineBlob.TryGetRouteIdFromLink(endLinkArray[i], out RacingLineRouteId endRouteId);
                // A mismatch is only logged, and the zone is assigned the start link's route.
                if (startRouteId.value != endRouteId.value)
                    UnityEngine.Debug.LogError($"The start and the end link of the zone {i} should be on the same route! This will cause problem later on.");
                routeIdArray[i] = startRouteId;
            }
        }

        /// <summary>
        /// Create the <see cref="CheckpointsBlob"/> according to the given checkpoints and bake the data related
        /// </summary>
        /// <param name="checkpoints"> check points</param>
        private void CreateCheckpointsDataBlob(Checkpoint[] checkpoints)
        {
            // Replaces any earlier checkpoints blob.
            if (_checkpointsBlobReference.IsCreated)
                _checkpointsBlobReference.Dispose();

            // Beware that capacity is important! Allocator can fail if there is not enough space pre-allocated.
            BlobBuilder builder = new BlobBuilder(Allocator.Temp, 1024 * 64);
            ref CheckpointsBlob root = ref builder.ConstructRoot<CheckpointsBlob>();

            //Init the array
            int length = checkpoints.Length;
            // Parallel arrays indexed in the caller's checkpoint order.
            BlobBuilderArray<Plane> checkpointsPlanes = builder.Allocate(ref root.checkpointsPlanes, length);
            BlobBuilderArray<float3> checkpointsPositions = builder.Allocate(ref root.checkpointsPositions, length);
            BlobBuilderArray<float> thresholdCollisionRadius = builder.Allocate(ref root.thresholdCollisionRadius, length);
            // -1 marks "not found". A checkpoint list with no start checkpoint is rejected before
            // the registration below indexes with the start index.
            root.startCheckpointIndex = -1;
            root.endCheckpointIndex = -1;

            // Fill it
            for (int i = 0; i < length; i++)
            {
                Checkpoint checkpoint = checkpoints[i];
                checkpointsPlanes[i] = new Plane(checkpoint.Plane);
                checkpointsPositions[i] = checkpoint.Position;
                thresholdCollisionRadius[i] = checkpoint.CollisionRadius;
                // Only the first checkpoint flagged as start is used. Later ones are logged and
                // ignored. The end flag follows the same rule below.
                if (checkpoint.IsStartCheckpoint)
                {
                    if (root.startCheckpointIndex < 0)
                        root.startCheckpointIndex = i;
                    else
                        Logger.LogError(GetType().Name, "There are several start checkpoint, this is not normal...");
                }

                if (checkpoint.IsEndCheckpoint)
                {
                    if (root.endCheckpointIndex < 0)
                        root.endCheckpointIndex = i;
                    else
                        Logger.LogError(GetType().Name, "There are several end checkpoint, this is not normal...");

                }
            }

            // Baking data

            // Register checkpoints on the racing line
            BlobBuilderArray<RacingLineRegistrationData> checkpointsRacingLineRegistrationData = builder.Allocate(ref root.checkpointsRacingLineRegistrationData, length);
            BlobBuilderArray<float> checkpointsDistanceToStartCheckpoint = builder.Allocate(ref root.checkpointsDistanceToStartCheckpoint, length);
            // Local copy of the start index, used for indexing and in the exceptions.
            int startCheckpointIndexTmp = root.startCheckpointIndex;
            if (startCheckpointIndexTmp < 0)
            {
                // The builder is released before each throw so the Temp allocation does not leak.
                builder.Dispose();
                throw new CheckpointException(startCheckpointIndexTmp, "No start checkpoint was found in the checkpoint list");
            }

            // Wraps this container, so the registration and distance queries below work on its
            // racing line.
            RacingLine racingLine = new RacingLine(this);

            // The same gate-link eligibility parameters are reused for the distance requests
            // below.
            GateLinkEligibilityParameters gateLinkEligibilityParameters = new GateLinkEligibilityParameters(true, 50f, 50f, true, true, true, 1f, 17, -3);
            RacingLineRegistrationParameters racingLineRegistrationParameters = new RacingLineRegistrationParameters(gateLinkEligibilityParameters, RouteEligibilityParameters.NULL, false);
            // The start checkpoint is registered first. Every other checkpoint is then located by
            // moving forward from it.
            if (!RacingLineRegistrationRequests.TryRegisterOnRacingLine(checkpointsPositions[startCheckpointIndexTmp], racingLine, racingLineRegistrationParameters, out RacingLineRegistrationDataResult registrationDataResult))
            {
                builder.Dispose();
                throw new CheckpointException(startCheckpointIndexTmp, $"Can't find the racing line registration at position {checkpointsPositions[startCheckpointIndexTmp]}");
            }

            IDrasarioLogger.Log<CheckpointLoggerTag>($"start checkpoint registered at link:{registrationDataResult.racingLineRegistrationData.linkId.value} and registration:{registrationDataResult.racingLineRegistrationData.longitudinalRegistration}");

            // The start checkpoint's distance to itself is 0 by definition.
            checkpointsRacingLineRegistrationData[startCheckpointIndexTmp] = registrationDataResult.racingLineRegistrationData;
            checkpointsDistanceToStartCheckpoint[startCheckpointIndexTmp] = 0;

            RacingLineRegistrationData localStarRegistrationData = registrationDataResult.racingLineRegistrationData;

            RacingLineDistanceRequestParameters distanceRequestParameters = new RacingLineDistanceRequestParameters(gateLinkEligibilityParameters, RouteEligibilityParameters.NULL);

            float distanceFromStart = 0;
            // Visits the other checkpoints in circular order after the start. For example, with
            // length 4 and start 2 the order is 3, 0, 1.
            for (int i = 1; i < length; i++)
            {
                int dataIndex = (startCheckpointIndexTmp + i) % length;

                // Each distance is measured forward along the main route from the previous
                // checkpoint's registration and then accumulated. For example, steps of 30, 50 and
                // 20 store 30, 80 and 100.
                if (RacingLineDistancesRequests.TryComputeRacingLineForwardDistanceOnMainRoute(localStarRegistrationData, checkpointsPositions[dataIndex], racingLine, distanceRequestParameters, out RacingLineDistanceRequestOutput requestOutput))
                {
                    checkpointsRacingLineRegistrationData[dataIndex] = requestOutput.racingLineRegistrationData;
                    checkpointsDistanceToStartCheckpoint[dataIndex] = distanceFromStart + requestOutput.distance;
                    distanceFromStart += requestOutput.distance;
                }
                else
                {
                    builder.Dispose();
                    throw new CheckpointException(dataIndex, $"Can't find the racing line registration at position {checkpointsPositions[dataIndex]}");
                }

                IDrasarioLogger.Log<CheckpointLoggerTag>($"checkpoint {i} registered at link:{requestOutput.racingLineRegistrationData.linkId.value} and registration:{requestOutput.racingLineRegistrationData.longitudinalRegistration}");

                // Chains the next request from this checkpoint, so each step measures only one
                // gap.
                localStarRegistrationData = requestOutput.racingLineRegistrationData;
            }

            // Measures forward from the main route's first link, at longitudinal registration 0,
            // to the start checkpoint's registration. The result is reused as the start
            // checkpoint's offset from the main route's first gate.
            if (!RacingLineDistancesRequests.TryComputeRacingLineForwardDistanceOnMainRoute(new RacingLineRegistrationData(_racingLineBlobReference.Value.GetRouteGatesLinksIdsFromIndex(_racingLineBlobReference.Value.GetMainRouteIndex()).fromGateLinkId, 0), checkpointsRacingLineRegistrationData[root.startCheckpointIndex], racingLine, out distanceFromStart))
            {
                throw new CheckpointException(root.startCheckpointIndex, "Could not compute the distance between the first checkpoint and the first link of the main route");
            }
            root.startCheckpointDistanceToFirstGate = distanceFromStart;
            root.OnDataInitialized();

            // As in baking, the finished blob is copied into a Persistent allocation before the
            // Temp builder is disposed.
            BlobAssetReference<CheckpointsBlob> reference = builder.CreateBlobAssetReference<CheckpointsBlob>(Allocator.Persistent);
            builder.Dispose();
            _checkpointsBlobReference = reference;

            // Reached only after every registration succeeded and the new blob is stored, so
            // Version changes only on a complete rebuild.
            _version++;
        }
        #endregion
        #endregion
    }
}
