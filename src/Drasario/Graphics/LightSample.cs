/*
 * Builds a LightSample (unit direction from a surface point to a light, distance, attenuated
 * radiance Le, pdf and sampling uv) for directional, point, spot and area lights. Point, spot and
 * area lights share ComputeInverseSquaredFalloff. Spot lights add a cone term, and area lights
 * pick a point through ShapeSample.SampleRectLight and keep that pdf. A light type that matches no
 * branch in GetLightSample yields a default sample with zero Le and zero pdf.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
	// Sample of the light reaching a surface point
	public struct LightSample
	{
		private const float TORADIANS = 0.017453292f;

		public float3 wsDirection;
		public float dist;
		public float3 Le;
		public float pdf;
		public float2 uv;

		private static float square(float x)
		{
			return math.square(x);
		}

		/// <summary>
		/// Squares the ratio of squared distances, fades it to zero at the range, squares again and
		/// divides by d²+1. Example: range 10 and distance 5 give 25/100 = 0.25, then 1 - 0.0625 =
		/// 0.9375, squared 0.879, over 26 is about 0.034. At or beyond the range the result is 0,
		/// and at distance 0 it is 1. sqrRange must be positive.
		/// </summary>
		public static float ComputeInverseSquaredFalloff(float sqrRange, float sqrDistance)
		{
			float rangeFactor = math.saturate(1.0f - square(sqrDistance / sqrRange));
			return square(rangeFactor) / (sqrDistance + 1.0f);
		}

		public static LightSample GetDirectionalLightSample(float3 sunDirection, float3 sunDiskSize, float3 sunColor, float2 prng)
		{
			LightSample ls = new LightSample();
			ls.Le = sunColor.xyz;
			ls.wsDirection = sunDirection;
			// A fixed distance of 1e6 treats the sun as very far away. The pdf is 1 because the
			// direction is fixed, and prng is kept as uv so the sample can be rebuilt later.
			ls.dist = 1e+06f;
			ls.pdf = 1.0f;
			ls.uv = prng;
			return ls;
		}

		public static LightSample GetLightSample(LightData light, float3 surfaceWsPosition, float2 prng)
		{
			LightSample ls = new LightSample();

			if (light.type == DrasarioLightType.Point)
			{
				// Column 3 of the local-to-world matrix is the light's world position.
				float3 toLight = light.localToWorldMatrix.c3.xyz - surfaceWsPosition;
				float distSqr = math.dot(toLight, toLight);
				float attenuation = ComputeInverseSquaredFalloff(square(light.range), distSqr);

				// The Color is cast through Vector4 to float4 so that only rgb is kept and scaled.
				ls.Le = ((float4)(Vector4)light.color).xyz * attenuation;
				ls.wsDirection = toLight * math.rsqrt(distSqr);
				ls.dist = math.sqrt(distSqr);
				ls.uv = 0.0f;
				ls.pdf = 1.0f;
			}
			else if (light.type == DrasarioLightType.Spot)
			{
				float3 toLight = light.localToWorldMatrix.c3.xyz - surfaceWsPosition;
				float distSqr = math.dot(toLight, toLight);
				float3 direction = toLight * math.rsqrt(distSqr);
				float attenuation = ComputeInverseSquaredFalloff(square(light.range), distSqr);

				// Linear falloff from the spot axis to the cone edge
				float3 spotAxis = math.normalize(light.localToWorldMatrix.c2.xyz);
				float cosAngle = math.dot(direction, spotAxis);
				// spotAngle is the full cone angle in degrees, so it is halved; 60 degrees gives
				// cos 30° ≈ 0.866.
				float cosOuterAngle = math.cos(light.spotAngle * TORADIANS * 0.5f);
				// The factor is 1 on the axis and 0 at the cone edge. With the 60-degree cone and
				// cosAngle 0.95 it is 1 - 0.05/0.134 ≈ 0.63, and outside the cone it turns
				// negative.
				attenuation *= 1.0f - (1.0f - cosAngle) / (1.0f - cosOuterAngle);

				ls.wsDirection = direction;
				ls.Le = ((float4)(Vector4)light.color).xyz * attenuation;
				ls.dist = math.sqrt(distSqr);
				ls.uv = 0.0f;
				// A non-positive attenuation, as outside the cone, sets pdf to 0 so callers drop
				// the sample.
				ls.pdf = attenuation > 0 ? 1 : 0;
			}
			else if (light.type == DrasarioLightType.Area)
			{
				// The light faces along its negative local z; up is rebuilt from forward and right
				// rather than read from the matrix.
				float3 lightForward = -light.localToWorldMatrix.c2.xyz;
				float3 lightRight = light.localToWorldMatrix.c0.xyz;
				float3 lightUp = math.cross(lightForward, lightRight);

				ShapeRect rect = new ShapeRect();
				rect.size = new float2(light.shapeSize.x, light.shapeSize.y);

				ShapeSample shapeSample = ShapeSample.SampleRectLight(prng, rect, light.localToWorldMatrix.c3.xyz, lightRight, lightUp, lightForward, surfaceWsPosition);

				float3 toSample = shapeSample.position - surfaceWsPosition;
				float distSqr = math.dot(toSample, toSample);
				float attenuation = ComputeInverseSquaredFalloff(square(light.range), distSqr);
				float3 direction = toSample * math.rsqrt(distSqr);

				// Only the front face of the area light emits
				float cosLight = math.dot(-lightForward, direction);

				ls.uv = prng;
				ls.wsDirection = direction;
				ls.Le = ((float4)(Vector4)light.color).xyz * attenuation;
				ls.dist = math.sqrt(distSqr);
				// The kept pdf is the solid-angle pdf from SampleRectLight, not 1 as for point and
				// spot lights.
				ls.pdf = cosLight > 0 ? shapeSample.pdf : 0;
			}

			return ls;
		}
	}
}
