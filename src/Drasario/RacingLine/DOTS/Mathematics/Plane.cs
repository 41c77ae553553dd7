/*
 * A Burst-friendly plane stored as a unit normal n and an offset d, so a point x lies on it when
 * dot(n, x) + d = 0. The constructors and setters derive d from a point as -dot(n, point). The
 * query methods all evaluate that same signed expression, which is positive on the side the normal
 * points to.
 */
using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS.Mathematics
{
	public struct Plane
	{
		private float3 _normal;

		private float _distance;

		public float3 Normal
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _normal;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_normal = value;
			}
		}

		public float Distance
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _distance;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				_distance = value;
			}
		}

		public Plane(float3 planeNormal, float3 pointOnPlane)
		{
			_normal = math.normalize(planeNormal);
			// With normal (0,1,0) through point (0,2,0), d becomes -2, so
			// GetDistanceToPoint((0,5,0)) returns 3.
			_distance = (0f - math.dot(_normal, pointOnPlane));
		}

		public Plane(float3 planeNormal, float d)
		{
			_normal = math.normalize(planeNormal);
			_distance = d;
		}

		public Plane(float3 a, float3 b, float3 c)
		{
			// The winding order of a, b and c decides which side is positive, and collinear points
			// give a zero cross product, which yields no unit normal.
			_normal = math.normalize(math.cross(b - a, c - a));
			_distance = (0f - math.dot(_normal, a));
		}

		public Plane(UnityEngine.Plane plane)
		{
			// The normal is copied as given, without normalizing it.
			_normal = plane.normal;
			_distance = plane.distance;
		}

		public void SetNormalAndPosition(float3 inNormal, float3 inPoint)
		{
			Normal = math.normalize(inNormal);
			Distance = (0f - math.dot(Normal, inPoint));
		}

		public void Set3Points(float3 a, float3 b, float3 c)
		{
			Normal = math.normalize(math.cross(b - a, c - a));
			Distance = (0f - math.dot(Normal, a));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float GetDistanceToPoint(float3 point)
		{
			return math.dot(_normal, point) + _distance;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool GetSide(float3 point)
		{
			return math.dot(_normal, point) + _distance > 0f;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool SameSide(float3 inPt0, float3 inPt1)
		{
			float d = GetDistanceToPoint(inPt0);
			float d2 = GetDistanceToPoint(inPt1);
			// A point exactly on the plane counts with the negative side, so distances 0 and -1
			// are on the same side while 0 and 1 are not.
			return (d > 0f && d2 > 0f) || (d <= 0f && d2 <= 0f);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Raycast(float3 rayDirection, float3 rayOrigin, out float enter)
		{
			float directionAlongNormal = math.dot(rayDirection, _normal);
			float negatedOriginDistance = (0f - math.dot(rayOrigin, _normal)) - _distance;
			// Returns false when the ray runs parallel to the plane.
			if (math.abs(directionAlongNormal) < math.FLT_MIN_NORMAL)
			{
				enter = 0f;
				return false;
			}
			// enter is in multiples of rayDirection, so it is a true distance only for a unit
			// direction. Example: origin (0,5,0) and direction (0,-1,0) against the plane above
			// give -3 / -1 = 3, so the method returns true. A plane behind the origin still sets a
			// negative enter but returns false.
			enter = negatedOriginDistance / directionAlongNormal;
			return enter > 0f;
		}
	}
}
