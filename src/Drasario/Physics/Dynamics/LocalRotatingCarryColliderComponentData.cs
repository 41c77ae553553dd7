/*
 * Component with a local angular velocity, a local rotation and a position-offset flag; DEFAULT
 * gives zero spin and the identity rotation.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics {
	public struct LocalRotatingCarryColliderComponentData : IComponentData {
		public float3 LocalAngularVelocity;
		public quaternion LocalRotation;
		public bool IsPositionOffsetGlobal;
		public static readonly LocalRotatingCarryColliderComponentData DEFAULT = new LocalRotatingCarryColliderComponentData {
			LocalAngularVelocity = float3.zero,
			LocalRotation = quaternion.identity,
			IsPositionOffsetGlobal = false,
		};
	}
}
