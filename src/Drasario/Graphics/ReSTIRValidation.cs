/*
 * Runs ReSTIR candidate generation on the CPU at this object's transform.
 * RestirDI_SampleLightsForBxdf draws up to eight lights uniformly and builds a LightSample for
 * each. It weights each sample by the luminance of its cosine-scaled radiance and streams it into
 * a RestirDI_Reservoir. TestReSTIR gathers the active DrasarioLight components, runs that pass
 * with the transform's forward as the normal, and rebuilds the LightSample of the kept light from
 * its stored index and uv. UnityEngine.Random drives every choice, so results differ between
 * calls.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using Drasario.Common;

namespace Drasario.Graphics
{
	[UseLegacyInspector]
	public class ReSTIRValidation : MonoBehaviour
	{
		public static float Luminance(float3 color)
		{
			// The weights sum to 0.998, so white (1,1,1) maps to 0.998.
			return color.x * 0.22f + color.y * 0.707f + color.z * 0.071f;
		}
		
		public static RestirDI_Reservoir RestirDI_SampleLightsForBxdf(DrasarioLight[] lights, float3 wsPosition, float3 wsNormalDirection, bool isValidSurface, out uint sampleCount)
		{
			RestirDI_Reservoir reservoir = RestirDI_Reservoir.RestirDI_EmptyReservoir();
			sampleCount = 0;

			if (isValidSurface)
			{
				uint lightCount = (uint)lights.Length;
				// At most 8 candidates are drawn, with replacement: 3 lights give 3 candidates and
				// 20 give 8. An empty array gives 0, so the reservoir stays empty.
				sampleCount = math.min((uint)8, lightCount);
				for (uint candidate = 0; candidate < sampleCount; ++candidate)
				{
					// Pick a light with uniform probability (but not nececcerily uniform area distribution).
					uint lightIndex = math.min((uint)(UnityEngine.Random.Range(0f, 1f) * lightCount), lightCount - 1);
					LightData light = lights[lightIndex].Data;
					// Because this is passed as the normalization, each candidate's reservoir
					// weight becomes sampleWeight / lightCount.
					float lightPdf = 1.0f / lightCount;

					// Generate a sample on the light.
					float2 samplingUV = new float2(UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f));
					LightSample lsample;
					if (light.type == DrasarioLightType.Directional)
					{
						lsample = LightSample.GetDirectionalLightSample(light.localToWorldMatrix.c2.xyz, 0.04f, light.lightValue, samplingUV);
					}
					else
					{
						lsample = LightSample.GetLightSample(light, wsPosition, samplingUV);
					}
					
					// This is the weight to be used in the unbiased Monte Carlo estimator for our RIS process.
					float sampleWeight = lsample.pdf > 0 ? Luminance(math.max(0f, math.dot(lsample.wsDirection, wsNormalDirection)) * lsample.Le) : 0;
	
					// Get a fairly random number to use below in stochastic resampling.
					float random = UnityEngine.Random.Range(0f, 1f);
	
					// Add this light sample into the reservoir.
					RestirDI_Sample candidateSample;
					candidateSample.lightIndex = lightIndex;
					candidateSample.lightUV = lsample.uv;
					// Set without a shadow test; it also makes RestirDI_IsValidReservoir true once
					// this sample is kept.
					candidateSample.lightVisibility = 1;
					RestirDI_Reservoir.RestirDI_AddSample(ref reservoir, random, candidateSample, sampleWeight, lightPdf);
				}
			}

			return reservoir;
		}
		
		[ShowMethod]
		public void TestReSTIR()
		{
			float3 wsNormalDirection = transform.forward;
			float3 wsPosition = transform.position;
			
			DrasarioLight[] lights = FindObjectsByType<DrasarioLight>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
			if (lights.Length == 0)
			{
				return;
			}
			
			RestirDI_Reservoir reservoir = RestirDI_SampleLightsForBxdf(lights, wsPosition, wsNormalDirection, true, out uint sampleCount);

			// If no candidate was kept, every weight was 0 and lightIndex is still 0, so the first
			// light is used.
			LightData selectedLight = lights[reservoir.sample.lightIndex].Data;
			if (selectedLight.type == DrasarioLightType.Directional)
			{
				LightSample lightSample = LightSample.GetDirectionalLightSample(selectedLight.localToWorldMatrix.c2.xyz, 0.04f, selectedLight.lightValue, reservoir.sample.lightUV);
			}
			else
			{
				LightSample lightSample = LightSample.GetLightSample(selectedLight, wsPosition, reservoir.sample.lightUV);
			}
		}
	}
}
