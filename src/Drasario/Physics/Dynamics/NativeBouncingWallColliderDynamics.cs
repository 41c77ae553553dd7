using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics {

    /// <summary>
    /// Bounce state for wall impacts: a cooldown between bounces and a counted budget unless
    /// bouncing is always allowed.
    /// </summary>
    public struct NativeBouncingWallColliderDynamics
    {
        public bool AlwaysAllowsBounce;
        public uint MaxAllowedBounces;
        public float BounceStrength;

        public float TimeBeforeNextBouncing;
        public uint NumberOfRemainingBounces;

        public bool IsBouncingAgainstAWall;
        public bool IsBouncingNoLongerAllowed;

        public float CooldownBetweenTwoBounces;

        public void Init(BouncingWallColliderDynamicsData bouncingWallColliderDynamicsData)
        {
            ApplyData(bouncingWallColliderDynamicsData);

            // Resets the bounce budget; ApplyData alone leaves the remaining count and flags as
            // they were.
            NumberOfRemainingBounces = MaxAllowedBounces;
            IsBouncingAgainstAWall = false;
            IsBouncingNoLongerAllowed = false;
            TimeBeforeNextBouncing = 0.0f;
        }

        public void ApplyData(BouncingWallColliderDynamicsData bouncingWallColliderDynamicsData)
        {
            AlwaysAllowsBounce = bouncingWallColliderDynamicsData.AlwaysAllowsBounce;
            // The data value is cast to uint, so a negative value would wrap to a very large
            // count.
            MaxAllowedBounces = (uint)bouncingWallColliderDynamicsData.MaxAllowedBounces;
            BounceStrength = bouncingWallColliderDynamicsData.BounceStrength;
            CooldownBetweenTwoBounces = bouncingWallColliderDynamicsData.CooldownBetweenTwoBounces;
        }

        /// <summary>
        /// Only impacts against walls count; other collision types are ignored.
        /// </summary>
        public static bool IsCollidingWall(in CollisionEventArgs collisionEventArgs)
        {
            return collisionEventArgs.IsCollidingWall && 
                   collisionEventArgs.CollisionType == CollisionType.Impact;
        }

        public bool Simulate(ref NativeDynamics nativeDynamics, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference,
                             in DynamicBuffer<CollisionEventArgs> collisionEventArgsBuffer, float deltaTime)
        {
            // The cooldown counts down every call, even when differential updates are skipped, and
            // stops at zero.
            TimeBeforeNextBouncing = math.max(TimeBeforeNextBouncing - deltaTime, 0.0f);

            var isColliding = false;

            if (NativeDynamicsHelper.CanUpdateDifferentialCalculations(in nativeDynamics))
            {
                // The end goal is to find a normalizable average normal, of all contact points supposed to bounce
                var numberOfContactPoints = collisionEventArgsBuffer.Length;
                var averageImpactNormal = float3.zero;
                // Cleared each step, so the flag stays true only on the step a bounce is applied.
                IsBouncingAgainstAWall = false;

                // For all contact points
                for (int i = 0; i < numberOfContactPoints; i++)
                {
                    // Get collision
                    var collisionEventArgs = collisionEventArgsBuffer[i];
                    // Only contacts above the ground plane bounce, so contacts on or under the
                    // ground do not add a wall normal.
                    if (IsCollidingWall(collisionEventArgs) &&
                        nativeDynamics.Ground.SignedDistanceToPoint(collisionEventArgs.Position) > 0.0f)
                    {
                        averageImpactNormal += (float3)collisionEventArgs.Normal;
                        isColliding = true;
                    }
                }

                // Finally, if it's a bounce event, we can update the velocitues
                if (isColliding && TimeBeforeNextBouncing <= 0.0f)
                {
                    // Cooldown for an eventual next bounce
                    TimeBeforeNextBouncing = CooldownBetweenTwoBounces;

                    // Normalize the summed impact normals
                    var averageNormal = math.normalizesafe(averageImpactNormal, float3.zero);

                    // Compute target velocity after bounce happens
                    var bounceVelocity = nativeDynamics.Velocity -
                                         (1.0f + BounceStrength) *
                                         math.dot(nativeDynamics.Velocity, averageNormal) * averageNormal;

                    // Then apply
                    nativeDynamics.ForceImpulseFromVelocity(in dynamicsDataBlobReference, bounceVelocity);

                    // Compute bounces booleans
                    if (AlwaysAllowsBounce)
                    {
                        // Player do want to bounce and bounce is allowed
                        IsBouncingAgainstAWall = true;
                    }
                    else
                    {
                        // Player do want to bounce, now we have to check if the player can bounce
                        // and constraint how many time it bounces
                        if (NumberOfRemainingBounces > 0)
                        {
                            // Bounce is allowed
                            IsBouncingAgainstAWall = true;
                            // Decremented only while above zero, so the unsigned counter cannot
                            // wrap below zero.
                            NumberOfRemainingBounces--;
                        }
                        else
                        {
                            // Bounce is not allowed as it's the last one
                            IsBouncingNoLongerAllowed = true;
                        }
                    }
                } 
            }

            // Reports any wall contact, even when the cooldown or budget blocked the bounce.
            return isColliding;
        }
    }
}
