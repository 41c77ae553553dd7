/*
 * Helpers for replicating a remote player's physics body from network messages. A buffer element
 * wraps a Motion snapshot, a component stores replication positions and timing, and static helpers
 * compute interpolation ratios, the time since a message, a distance-based velocity scale,
 * emergency teleports and the velocities that steer the local body toward a predicted target.
 * Velocity steering ends in PhysicsWorld.CalculateVelocityToTarget, while teleports are queued
 * through an entity command buffer and take effect when it plays back.
 */
using Drasario.Physics.Dynamics;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Drasario.DOTS;
using Drasario.Physics.DOTS;

namespace Drasario.Physics.SyncMultiplayer
{
    /// <summary>
    /// Buffer element holding one Motion snapshot; FillFrom overwrites it in place, and Lerp
    /// delegates to Motion's own Lerp with the two wrapped motions.
    /// </summary>
    public struct DynamicsMotion : IBufferElementData
    {
        public Motion Motion
        {
            get { return _motion; }
        }
        private Motion _motion;

        public DynamicsMotion(Motion motion)
        {
            _motion = motion;
        }

        public void FillFrom(in Motion motion)
        {
            _motion = motion;
        }

        public void Lerp(DynamicsMotion beginDynamicsMotion, DynamicsMotion endDynamicsMotion, float coefficient)
        {
            _motion.Lerp(beginDynamicsMotion._motion, endDynamicsMotion._motion, coefficient);
        }
    }
	
	public struct DynamicsReplicationInfosComponentData : IComponentData
	{
		// Multiplayer sync replication
		public float3 DynamicsPosition;
        public float3 MotionReceivedPosition;
		public float3 ExpectedPosition;

		public ulong PhysicsTimeDiffWithLastMessageMS;
		public bool IsPredictedByInterpolation;
		public float ReplicaMaxVelocityScale;

		/// <summary>
		/// Resets every field; the time difference starts at ulong.MaxValue rather than zero, and
		/// the velocity scale starts at 1.
		/// </summary>
		public void Init()
		{
			DynamicsPosition = float3.zero;
            MotionReceivedPosition = float3.zero;
            ExpectedPosition = float3.zero;
			PhysicsTimeDiffWithLastMessageMS = ulong.MaxValue;
			IsPredictedByInterpolation = false;
			ReplicaMaxVelocityScale = 1;
		}
	}

    public static class RemoteDynamicsExtrapolationHelper
    {
        /// <summary>
        /// Forwards to the Motion's extrapolation methods, passing the elapsed time and float3.zero
        /// as the second argument.
        /// </summary>
        public static void ComputeExtrapolatedPosAndRot(
            Motion motionToExtrapolate,
            float deltaTimeWithLastMessage,
            out float3 extrapolatedPosition,
            out quaternion extrapolatedRotation)
        {
            extrapolatedPosition = motionToExtrapolate.ExtrapolatePosition(deltaTimeWithLastMessage, float3.zero);
            extrapolatedRotation = motionToExtrapolate.ExtrapolateRotation(deltaTimeWithLastMessage, float3.zero);
        }
    }
	
	public static class RemoteDynamicsInterpolationHelper
	{
		public static float GetInterpolationRatio(
            ulong previousServerTimeMs,
            ulong targetServerTimeMs,
            ulong currentServerPhysicsTimeMs)
		{
			// Computed in double, which keeps more of the millisecond timestamps' precision than
			// float, then clamped to 0..1. Example: previous 1000, target 1100 and current 1050
			// give 0.5; a current time of 1200 gives 1.5, which is clamped to 1.
			return (float)math.clamp(math.unlerp((double)previousServerTimeMs, (double)targetServerTimeMs, (double)currentServerPhysicsTimeMs), 0d, 1d);
		}
    }
	
    public static class RemoteDynamicsReplicationHelper
	{
		/// <summary>
		/// Queues a TeleportDynamicsComponentData through the command buffer, so the move applies
		/// only at playback, while the velocity is cleared and the emergency flag is set
		/// immediately.
		/// </summary>
		public static void TeleportToPosition(
            ref NativeDynamics remoteNativeDynamics,
            ref SyncMultiplayerDynamicsComponentData syncMultiplayerVehicleDynamicsComponentData,
            EntityCommandBuffer entityCommandBuffer,
            float3 position,
            quaternion rotation)
		{
			entityCommandBuffer.AddComponent(
				remoteNativeDynamics.EntityECS,
				new TeleportDynamicsComponentData()
				{
					TargetPosition = position,
					TargetRotation = rotation
				});
			
			remoteNativeDynamics.ClearVelocity();
			syncMultiplayerVehicleDynamicsComponentData.WasTeleportedInEmergency = true;
		}
		
        /// <summary>
        /// Same as the overload above, for parallel jobs, where the sort key orders the recorded
        /// command at playback.
        /// </summary>
        public static void TeleportToPosition(
            ref NativeDynamics remoteNativeDynamics,
            ref SyncMultiplayerDynamicsComponentData syncMultiplayerVehicleDynamicsComponentData,
            EntityCommandBuffer.ParallelWriter entityCommandBuffer,
            int ecbSortKey,
            float3 position,
            quaternion rotation)
		{
			entityCommandBuffer.AddComponent(
				ecbSortKey,
				remoteNativeDynamics.EntityECS,
				new TeleportDynamicsComponentData()
				{
					TargetPosition = position,
					TargetRotation = rotation
				});
			
			remoteNativeDynamics.ClearVelocity();
			syncMultiplayerVehicleDynamicsComponentData.WasTeleportedInEmergency = true;
		}
		
		public static float GetVelocityMultiplierBasedOnDistance(
            float remoteVelocityExtraScaleBase,
            float remoteVelocityExtraScaleAtMaxDistance,
            float distanceFromNetworkPositionSquared,
            float maxDistanceSquaredToReachMaxVelocityExtraScale,
            NativeCurve maxVelocityExtraScaleVsDistanceSquaredRatio)
		{
			// The squared distance is divided by the squared maximum and capped at 1 before the
			// curve lookup. Example: 25 over 100 gives 0.25; if the curve returns 0.5 there, an
			// extra scale of 2 at max distance and a base of 0.1 give 1 + 0.1 + 1 = 2.1.
			var distanceRatio = math.min(distanceFromNetworkPositionSquared / maxDistanceSquaredToReachMaxVelocityExtraScale, 1.0f);
            var maxExtraVelocity = maxVelocityExtraScaleVsDistanceSquaredRatio.Evaluate(distanceRatio) * remoteVelocityExtraScaleAtMaxDistance;
            var modifiedVelocityScale = 1 + (remoteVelocityExtraScaleBase + maxExtraVelocity);
            return modifiedVelocityScale;
		}
		
		public static float GetDistanceFromExpectedPositionSquared(float3 currentPosition, float3 expectedPosition)
		{
			var distanceFromNetworkPositionSquared = math.lengthsq(expectedPosition - currentPosition);
			return distanceFromNetworkPositionSquared;
		}
        
        public static float GetUpdatedTimeSinceReceivedMessage(in NativeDynamics nativeDynamics, DynamicsNetworkTime dynamicsNetworkTimeOnReceived, float fixedDeltaTime)
        {
            // Counts the fixed steps since the message arrived, clamped at zero, then converts
            // them to seconds. Example: frame 7 against received frame 4 at 0.02 s per step gives
            // 0.06 s.
            var ticksSinceReceivedMessage = nativeDynamics.FrameCount - dynamicsNetworkTimeOnReceived.FrameCount;
            ticksSinceReceivedMessage = math.max(0, ticksSinceReceivedMessage);
            var secondsSinceReceivedMessage = ticksSinceReceivedMessage * fixedDeltaTime;
            return secondsSinceReceivedMessage;
        }
		
		public static void ComputeReplicatedVelocities(
            in NativeDynamics nativeDynamics,
            PhysicsWorld physicsWorld,
            Motion motionToReplicateFrom,
            DynamicsNetworkTime dynamicsNetworkTimeToReplicateFrom,
            float timeSinceReceivedMessage,
            float correctionDuration,
            float frequency,
            float fixedDeltaTime,
            float3 targetPosition,
            quaternion targetRotation,
            out float3 linearVelocityToApply,
            out float3 angularVelocityToApply)
		{
			// A 0..1 ratio of elapsed time over the sender's message
			// interval, e.g. 0.05 s into a 0.1 s interval gives 0.5.
			float messageIntervalRatio = math.min(1.0f, math.unlerp(0.0f, dynamicsNetworkTimeToReplicateFrom.MessageSentTimeInterval, timeSinceReceivedMessage));
            
            // Velocity that would close the gap to the target over correctionDuration; the divisor
            // never drops below one fixed step, so a zero duration cannot divide by zero. Example:
            // 1 m off with 0.5 s gives 2 m/s.
            var positionCorrectionVelocity = (targetPosition - nativeDynamics.Position) / (math.max(correctionDuration, fixedDeltaTime));
            var extrapolatedVelocity = (float3)motionToReplicateFrom.Velocity + positionCorrectionVelocity;
            // Early in the message interval the velocity stays near the one recorded when the
            // message arrived, and it moves fully to the corrected velocity once a whole interval
            // has elapsed.
            var predictedVelocity = math.lerp(dynamicsNetworkTimeToReplicateFrom.VelocityWhenReceivedMessage, extrapolatedVelocity, messageIntervalRatio);

            // The position the body would reach after one fixed step at the predicted velocity.
            var predictedUpdatedPosition = nativeDynamics.Position + predictedVelocity * fixedDeltaTime;
			// The rotation moves a tenth of the way to the target on each call rather than
			// snapping to it.
			var interpolatedRotation = math.slerp(nativeDynamics.Rotation, targetRotation, 0.1f);

            var ground = nativeDynamics.Ground;
            float distanceToGround = ground.SignedDistanceToPoint(predictedUpdatedPosition);

            // A predicted point below the ground plane is pushed back onto it along the normal.
            // Example: a distance of -0.2 with an up normal raises the point by 0.2.
            if (distanceToGround < 0)
            {
                predictedUpdatedPosition -= ground.Normal * distanceToGround;
            }
			
            var transform = new RigidTransform()
            {
                pos = predictedUpdatedPosition,
                rot = interpolatedRotation
            };

            // Hands the one-step target transform and the frequency to the physics world, which
            // writes out the linear and angular velocities to apply.
            physicsWorld.CalculateVelocityToTarget(nativeDynamics.RigidBodyIndex, transform, frequency, out linearVelocityToApply, out angularVelocityToApply);
        }
	}
}

namespace Drasario.Physics.SyncMultiplayer
{
    /// <summary>
    /// Marks a dynamics entity driven by a remote player's replicated motion: the local
    /// simulation systems leave it alone.
    /// </summary>
    public struct RemoteDynamicsTag : IComponentData
    {
    }
}
