/*
 * Weighted reservoir state for ReSTIR direct lighting: one kept RestirDI_Sample, the running
 * weight sum and the count M of candidates seen. AddSample streams in one candidate, and
 * MergeReservoir folds in another reservoir's kept sample. Both add the weight to weightSum and
 * keep the new sample with probability weight / weightSum.
 */
using Drasario.Common;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
	public struct RestirDI_Reservoir
	{
		public RestirDI_Sample sample;

		// UCW
		public float sampleWeight; // W
		public float weightSum;    // Wsum
		public float M;            // number of samples considered
		
		public static RestirDI_Reservoir RestirDI_EmptyReservoir()
		{
			RestirDI_Reservoir s = new RestirDI_Reservoir();
			s.sample.lightIndex = 0;
			// Visibility 0 leaves the reservoir invalid until a sample is kept.
			s.sample.lightVisibility = 0;
			s.sample.lightUV = 0.0f;
			s.weightSum = 0.0f;
			s.M = 0;
			s.sampleWeight = 0.0f;
			return s;
		}

		public static bool RestirDI_IsValidReservoir(RestirDI_Reservoir reservoir)
		{
			return reservoir.sample.lightVisibility != 0;
		}

		public static float RestirDI_GetReservoirInvPdf(RestirDI_Reservoir reservoir)
		{
			return reservoir.weightSum;
		}

		/// <summary>
		/// Example: a first weight of 2 sets the sum to 2 and is kept for any random below 1. A
		/// second weight of 6 makes the sum 8 and replaces it when random is below 0.75. A zero
		/// weight is never kept but still raises M.
		/// </summary>
		public static bool RestirDI_AddSample(ref RestirDI_Reservoir reservoir, float random, RestirDI_Sample sample, float sampleWeight, float sampleNormalization)
		{
			float weight = sampleWeight * sampleNormalization;
			reservoir.M += 1;
			reservoir.weightSum += weight;

			bool tookSample = random * reservoir.weightSum < weight;

			if (tookSample)
			{
				reservoir.sample = sample;
				// Stores the un-normalized sampleWeight, not weight.
				reservoir.sampleWeight = sampleWeight;
			}
			return tookSample;
		}

		public static bool RestirDI_MergeReservoir(RestirDI_Reservoir source, float random, float sampleWeight, float sampleNormalization, float sampleM, ref RestirDI_Reservoir dest)
		{
			float weight = sampleWeight * sampleNormalization;
			// M grows by the source's count, not by 1.
			dest.M += sampleM;
			dest.weightSum += weight;

			bool tookSample = random * dest.weightSum < weight;

			if (tookSample)
			{
				dest.sample = source.sample;
				dest.sampleWeight = sampleWeight;
			}
			return tookSample;
		}

		/// <summary>
		/// Here random comes after sampleWeight, but before it in the other overloads; the
		/// normalization is source.weightSum × source.M.
		/// </summary>
		public static bool RestirDI_MergeReservoir(RestirDI_Reservoir source, float sampleWeight, float random, ref RestirDI_Reservoir dest)
		{
			return RestirDI_MergeReservoir(source, random, sampleWeight, source.weightSum * source.M, source.M, ref dest);
		}

		public static bool RestirDI_MergeReservoir(RestirDI_Reservoir source, float random, ref RestirDI_Reservoir dest)
		{
			return RestirDI_MergeReservoir(source, random, source.sampleWeight, source.weightSum * source.M, source.M, ref dest);
		}
	}
}
