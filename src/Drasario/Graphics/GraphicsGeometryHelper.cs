/*
 * Burst-compiled geometry helpers: a ray test against a sphere centered at the origin, octahedral
 * mapping of a 3D direction onto a unit UV square, and packing of that UV into a flat cell index
 * on a square grid.
 */
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine;
using System.Runtime.CompilerServices;

using static Unity.Mathematics.math;

namespace Drasario.Graphics
{
	[BurstCompile]
	public static class GraphicsGeometryHelper
	{
		/// <summary>
		/// The sphere sits at the origin, and the distance solves t² + 2bt + c = 0, which assumes a
		/// unit-length direction. Example: origin (0,0,-5), direction (0,0,1), radius 1 gives b =
		/// -5, c = 24, discr = 1 and a result of 5 - 1 = 4.
		/// </summary>
		public static float RayIntersectSphere(Vector3 rayOrigin, Vector3 rayDirection, float radius)
		{
			Vector3 d = rayDirection;
			Vector3 m = rayOrigin;
			float b = Vector3.Dot(m, d);
			float c = Vector3.Dot(m, m) - radius * radius;

			// The origin is outside the sphere and pointing away from it, so the ray misses and -1
			// is returned.
			if (c > 0f && b > 0f)
				return -1f;

			float discr = b * b - c;

			// discr > b² only when c < 0, meaning the origin is inside the sphere, so the far root
			// is the exit distance; otherwise the near root is returned.
			if (discr < 0f)
				return -1;
			else if (discr > b * b)
				return -b + Mathf.Sqrt(discr);

			return -b - Mathf.Sqrt(discr);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[BurstCompile]
		public static void OctahedronToUV(in float3 direction, out float2 uv)
		{
			// L1 normalization projects the direction onto the octahedron |x|+|y|+|z| = 1; a zero
			// vector divides by zero.
			float invNorm = 1.0f / (abs(direction.x) + abs(direction.y) + abs(direction.z));
			float2 projectedAxis = new float2(direction.x * invNorm, direction.y * invNorm);

			float2 uvAxis = projectedAxis;

			// Directions with z at or below zero are folded outward into the corners of the
			// square.
			if (direction.z <= 0f)
			{
				uvAxis.x = Mathf.Sign(projectedAxis.x) * (1.0f - abs(projectedAxis.y));
				uvAxis.y = Mathf.Sign(projectedAxis.y) * (1.0f - abs(projectedAxis.x));
			}

			// Maps the [-1, 1] range to [0, 1].
			uv = uvAxis * 0.5f + 0.5f;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[BurstCompile]
		public static void PackAxis(in float3 sourceAxis, uint stride, uint size, out uint axis)
		{
			OctahedronToUV(in sourceAxis, out var uv);
			// A uv of exactly 1 gives stride, so x and y run from 0 to stride inclusive. Example:
			// uv (0.5, 0.5) with stride 8 and size 8 gives x = y = 4 and an axis of 36.
			uint x = (uint)(uv.x * (float)stride);
			uint y = (uint)(uv.y * (float)stride);
			axis = y * size + x;
		}
	}
}
