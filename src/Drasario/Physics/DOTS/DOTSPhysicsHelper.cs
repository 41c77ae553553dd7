/*
 * Converts Unity Physics raycast hits into UnityEngine hits, and builds planes through a point
 * from a facing direction.
 */
using System.Runtime.CompilerServices;
using Unity.Physics;
using Unity.Mathematics;

using Math = Unity.Physics.Math;

namespace Drasario.Physics.DOTS
{
	public static class DOTSPhysicsHelper
	{
		public static UnityEngine.RaycastHit ToUnityEngineRaycastHit(
			this RaycastHit physicsHit, RaycastInput? raycastInput = null)
		{
			var ret = new UnityEngine.RaycastHit();
			
			ret.point = new UnityEngine.Vector3(
				physicsHit.Position.x, physicsHit.Position.y, physicsHit.Position.z);
			ret.normal = new UnityEngine.Vector3(
				physicsHit.SurfaceNormal.x, physicsHit.SurfaceNormal.y, physicsHit.SurfaceNormal.z);

			// Without the input there is no start point, so distance stays 0.
			if (raycastInput.HasValue)
			{
				UnityEngine.Vector3 hitStart = new UnityEngine.Vector3(
					raycastInput.Value.Start.x, raycastInput.Value.Start.y, raycastInput.Value.Start.z);

				ret.distance = (ret.point - hitStart).magnitude;
			}
			
			return ret;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Plane PlaneFromDirection(float3 origin, float3 direction)
		{
			// For example, origin (0,5,0) and direction (0,2,0) normalize to (0,1,0), giving plane
			// distance -5, so points with y = 5 lie on the plane.
			direction = math.normalize(direction);
			
			return new Plane(direction, -math.dot(direction, origin));
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Plane PlaneFromNormalizedDirection(float3 origin, float3 direction)
		{
			// Skips normalization, so the caller must pass a unit vector; a longer one scales both
			// normal and distance.
			return new Plane(direction, -math.dot(direction, origin));
		}
	}
}
