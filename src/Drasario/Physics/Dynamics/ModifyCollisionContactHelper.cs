/*
 * Picks the sign of a contact normal from the collision types of the two bodies, for use when
 * collision contacts are modified.
 */
using Unity.Physics;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Physics.Dynamics {
	using Collider = Unity.Physics.Collider;
	public static class ModifyCollisionContactHelper {
		/// <summary>
		/// 类似boxBody撞上了hullBody,hullBody角度无关自己吸附的问题，使Normal方向始终为hullBody->boxBody的方向
		/// </summary>
		public static float3 ComputeCollisionNormal(ref Unity.Physics.Collider colliderBodyA, ref Unity.Physics.Collider colliderBodyB, float3 normal) {
			// Since && binds tighter than ||, the normal flips when A is convex and B composite,
			// or when both are composite and A has more collider key bits, for example 5 against
			// 3.
			if (colliderBodyA.CollisionType == Unity.Physics.CollisionType.Convex && colliderBodyB.CollisionType == Unity.Physics.CollisionType.Composite ||
			    colliderBodyA.CollisionType == Unity.Physics.CollisionType.Composite && colliderBodyB.CollisionType == Unity.Physics.CollisionType.Composite &&
			    colliderBodyA.NumColliderKeyBits > colliderBodyB.NumColliderKeyBits) {
				return -normal;
			}
			return normal;
		}
	}
}
