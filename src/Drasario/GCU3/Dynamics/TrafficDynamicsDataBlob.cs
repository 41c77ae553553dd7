/*
 * A plain value struct holding traffic dynamics parameters in the units the simulation uses,
 * filled from a TrafficDynamicsData by Init. Acceleration and deceleration are converted with
 * Constants.KmphToMps and clamped to opposite signs. Angular speeds are converted with
 * Constants.DegToRad, and every other field is copied as is.
 */
using Unity.Mathematics;

using Drasario.Common;

namespace Drasario.GCU3.Dynamics
{
    public struct TrafficDynamicsDataBlob
    {
        public float Acceleration;
        public float Decceleration;
        public float MaxAngularVelocity;
        public float3 SteeringLocalAnchor;
        public float LateralStoppingTime;
        public float SuspensionNormalVelocityDamperCoef;
        public TrafficDynamicsControlStrategy TrafficDynamicsControlStrategy;
        public float NoControlTimeSinceLastCollision;
        public bool ForceDeccelerationOnCollision;
        public float LateralVelocityReductionRatioOnCollision;
        public float SteeringReductionRatioOnCollision;
        public float MaxCorrectionAngularSpeed;
        public float MinGroundDistanceToBeInTheAir;
        public float AirTimeBeforeDespawn;

        /// <summary>
        /// Every field is zero or false here.
        /// </summary>
        public static TrafficDynamicsDataBlob NULL => default;

        public void Init(TrafficDynamicsData trafficDynamicsData)
        {
            // math.max with 0 keeps Acceleration non-negative whatever sign was authored.
            Acceleration = math.max(trafficDynamicsData.AccelerationInKmphps * Constants.KmphToMps, 0.0f);
            // math.min with 0 keeps Decceleration at or below zero, so a positive authored value
            // becomes 0.
            Decceleration = math.min(trafficDynamicsData.DeccelerationInKmphps * Constants.KmphToMps, 0.0f);
            MaxAngularVelocity = trafficDynamicsData.MaxAngularVelocityInDegps * Constants.DegToRad;
            SteeringLocalAnchor = trafficDynamicsData.SteeringLocalAnchor;
            LateralStoppingTime = trafficDynamicsData.LateralStoppingTime;
            SuspensionNormalVelocityDamperCoef = trafficDynamicsData.SuspensionNormalVelocityDamperCoef;
            TrafficDynamicsControlStrategy = trafficDynamicsData.TrafficDynamicsControlStrategy;
            NoControlTimeSinceLastCollision = trafficDynamicsData.NoControlTimeSinceLastCollision;
            ForceDeccelerationOnCollision = trafficDynamicsData.ForceDeccelerationOnCollision;
            LateralVelocityReductionRatioOnCollision = trafficDynamicsData.LateralVelocityReductionRatioOnCollision;
            SteeringReductionRatioOnCollision = trafficDynamicsData.SteeringReductionRatioOnCollision;
            MaxCorrectionAngularSpeed = trafficDynamicsData.MaxCorrectionAngularSpeedInDegps * Constants.DegToRad;
            MinGroundDistanceToBeInTheAir = trafficDynamicsData.MinGroundDistanceToBeInTheAir;
            AirTimeBeforeDespawn = trafficDynamicsData.AirTimeBeforeDespawn;
        }
        /// <summary>
        /// These values are assigned directly and skip Init's conversion and clamping. Every field
        /// not listed stays zero or false. The field is static but not readonly, so it can be
        /// reassigned at runtime.
        /// </summary>
        public static TrafficDynamicsDataBlob DEFAULT = new TrafficDynamicsDataBlob()
        {
            Acceleration = 24,
            Decceleration = -20,
            MaxAngularVelocity = 60,
            LateralStoppingTime = 1
        };
    }
}
