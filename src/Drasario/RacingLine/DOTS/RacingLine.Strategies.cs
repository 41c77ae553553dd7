/*
 * Declares the input and output value types for racing-line traversal and registration-update
 * requests. A traversal input carries a starting registration, a distance to travel and the
 * preferred routes to follow. The update parameters bundle eligibility settings with limits, and
 * the update output pairs a registration with a distance and a success flag.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using GateLinks = Unity.Entities.BlobArray<Drasario.RacingLine.DOTS.RacingLineGateLink>;
using TrackLimits = Unity.Entities.BlobArray<Unity.Mathematics.float2>;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>
    /// Represents the data structure that needs to be passed to be able to calculate some traversal or search operation
    /// on a RacingLine.
    /// </summary>
    public struct TraversalRequestInput
    {
        internal RacingLineRegistrationData racingLineRegistrationData;
        // Amount of distance to be traversed from registration data to reach a position
        internal float traversalDistance;
        /// <summary>
        /// Lists the routes preferred when the traversal branches; a default array means none is
        /// supplied.
        /// </summary>
        internal NativeArray<RacingLinePreferredRoute> preferredRoutes;

        /// <summary>
        /// The buffer is viewed through AsNativeArray, which aliases the buffer's memory rather
        /// than copying it, so structural changes to the buffer invalidate this input.
        /// </summary>
        public TraversalRequestInput(RacingLineRegistrationData racingLineRegistrationData, 
                                     float traversalDistance, 
                                     DynamicBuffer<RacingLinePreferredRoute> preferredRoutes) : 
            this(racingLineRegistrationData, traversalDistance, preferredRoutes.AsNativeArray())
        {}
        
        /// <summary>
        /// Builds the registration from a link and longitudinal value, then defers to the
        /// NativeArray constructor.
        /// </summary>
        public TraversalRequestInput(RacingLineGateLinkId linkId, 
                                     float longitudinalRegistration, 
                                     float traversalDistance, 
                                     NativeArray<RacingLinePreferredRoute> preferredRoutes) : 
            this(new RacingLineRegistrationData(linkId, longitudinalRegistration),
                 traversalDistance,
                 preferredRoutes)
        {}
        
        public TraversalRequestInput(RacingLineRegistrationData racingLineRegistrationData, 
                                     float traversalDistance, 
                                     NativeArray<RacingLinePreferredRoute> preferredRoutes)
        {
            this.racingLineRegistrationData = racingLineRegistrationData;
            this.traversalDistance = traversalDistance;
            this.preferredRoutes = preferredRoutes;
        }

        /// <summary>
        /// Allocates a one-element Temp array whose only preferred route is the main route; Temp
        /// memory lasts only for the current frame scope.
        /// </summary>
        public TraversalRequestInput(RacingLineRegistrationData racingLineRegistrationData, 
                                     float traversalDistance,
                                     RacingLineRouteId mainRouteId)
        {
            this.racingLineRegistrationData = racingLineRegistrationData;
            this.traversalDistance = traversalDistance;
            this.preferredRoutes = new NativeArray<RacingLinePreferredRoute>(1, Allocator.Temp)
            {
                [0] = new() { RouteId = mainRouteId }
            };
        }
        
        /// <summary>
        /// Leaves the preferred routes unset, so the array reports IsCreated as false.
        /// </summary>
        [Obsolete("This method shouldn't be used. Use the variant with the main route Id.")]
        public TraversalRequestInput(RacingLineRegistrationData racingLineRegistrationData, 
                                     float traversalDistance)
        {
            this.racingLineRegistrationData = racingLineRegistrationData;
            this.traversalDistance = traversalDistance;
            this.preferredRoutes = default;
        }
    }

    public readonly struct RacingLineRegistrationUpdateRequestParameters
    {
        internal readonly GateLinkEligibilityParameters GateLinkEligibilityParameters;
        internal readonly RouteEligibilityParameters RouteEligibilityParameters;
        internal readonly float MaxRegistrationCrossedDistance;
        internal readonly float MaxTraversalIterationCount;
        
        /// <summary>
        /// Defaults allow up to 1000 of crossed registration distance and 10000 traversal
        /// iterations.
        /// </summary>
        public RacingLineRegistrationUpdateRequestParameters(
            GateLinkEligibilityParameters gateLinkEligibilityParameters,
            RouteEligibilityParameters routeEligibilityParameters,
            float maxRegistrationCrossedDistance = 1e3f,
            int maxTraversalIterationCount = 10000)
        {
            GateLinkEligibilityParameters = gateLinkEligibilityParameters;
            RouteEligibilityParameters = routeEligibilityParameters;
            MaxRegistrationCrossedDistance = maxRegistrationCrossedDistance;
            MaxTraversalIterationCount = maxTraversalIterationCount;
        }
    }

    /// <summary>
    /// Result of a registration update request; check isSuccess before trusting the other fields.
    /// </summary>
    public readonly struct RacingLineRegistrationUpdateRequestOutput
    {
        public readonly RacingLineRegistrationData racingLineRegistrationData;
        public readonly float distance;
        public readonly bool isSuccess;

        public RacingLineRegistrationUpdateRequestOutput(RacingLineRegistrationData racingLineRegistrationData, float distance, bool isSuccess)
        {
            this.racingLineRegistrationData = racingLineRegistrationData;
            this.distance = distance;
            this.isSuccess = isSuccess;
        }

        /// <summary>
        /// Failure sentinel: NULL registration, float.MaxValue distance and isSuccess false, so any
        /// real distance compares as smaller.
        /// </summary>
        public static readonly RacingLineRegistrationUpdateRequestOutput NULL = new(RacingLineRegistrationData.NULL, float.MaxValue, false);
    }
}
