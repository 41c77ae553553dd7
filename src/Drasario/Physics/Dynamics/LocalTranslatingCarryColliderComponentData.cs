/*
 * Component with a local velocity and local position; DEFAULT zeroes both, so no offset or motion.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics {
	public struct LocalTranslatingCarryColliderComponentData : IComponentData {
		public float3 LocalVelocity;
		public float3 LocalPosition;
		public static readonly LocalTranslatingCarryColliderComponentData DEFAULT = new LocalTranslatingCarryColliderComponentData {
			LocalVelocity = float3.zero,
			LocalPosition = float3.zero,
		};
	}
}
