using System;
using Drasario.Common;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
	// Position on a shape
	public struct ShapeSample
	{
		// Coordinate should be in shape local space space.
		public float3 position;
		// Probability density for the shape sample (1/area)
		public float pdf;

		// a simpler shape: rect
        // used for directional and polyligt
		public static ShapeSample SampleRect(float2 uv, ShapeRect rect)
		{
			// Uniform rect positionition
			ShapeSample s = new ShapeSample();
			// uv in [0,1] maps to [-size/2, size/2] around the rect centre.
			s.position = new float3(rect.size.x * (uv.x - 0.5f), rect.size.y * (uv.y - 0.5f), 0);

			float area = rect.size.x * rect.size.y;

			// No division by zero because the caller will take care of sample validity.
			s.pdf = 1.0f / (area);

			return s;
		}

		// a simpler shape: rect
		// used for directional and polyligt
		public static ShapeSample SampleRectLight(float2 uv, ShapeRect rect, float3 wsCenterPosition, float3 xAxis, float3 yAxis, float3 zAxis, float3 rwsSurfacePosition)
		{
			// Transform the local position into world space
			ShapeSample s = SampleRect(uv, rect);
			float3 wsSamplePosition = wsCenterPosition
				+ xAxis * s.position.x
				+ yAxis * s.position.y
				+ zAxis * s.position.z;

			// Compute the direction to the samples
			float3 L = wsSamplePosition - rwsSurfacePosition;
			float distSqr = math.dot(L, L);
			// Normalizes L; when distSqr is zero this gives non-finite values, which the pdf test
			// below masks.
			L *= math.rsqrt(distSqr);
			
			float rectangularPdf = s.pdf;
			// Convert rect pdf from rect area to projected solid angle domain.
			rectangularPdf /= (math.abs(math.dot(zAxis, -L) /*cos(lightNormalToSurfaceAngle)*/) / distSqr);

			ShapeSample ss = new ShapeSample();
			ss.position = wsSamplePosition;
			ss.pdf = distSqr > 0 ? rectangularPdf : 0;
			return ss;
		}
	}
}
