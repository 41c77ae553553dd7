/*
 * Stores film grain intensity and variance in a blittable struct for a creatable asset. CopyData
 * writes the struct's bytes into the caller's buffer, and BlendSettings turns a contiguous array
 * of those structs into one weighted average.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing {
	[CreateAssetMenu(fileName = "FilmGrainSettings", menuName = "Drasario/Graphics/SRP/PostProcessSettings/FilmGrainSettings")]
	public class FilmGrainSettings : PostProcessSettings {

		[Serializable] public struct Parameters {
			[SerializeField, Range(0.0f, 1.0f)] public float intensity;
			[SerializeField, Range(0.0f, 1.0f)] public float variance;

			public static Parameters Default {
				get { return new Parameters { intensity = 1.0f, variance = 0.4f }; }
			}
		}

		[SerializeField] Parameters _parameters = Parameters.Default;
		public static readonly PostProcessSettingsType Type = CreateType(nameof(FilmGrainSettings));

		public override void ResetToDefault()
		{
			_parameters = Parameters.Default;
		}

		public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output) {
			unsafe {
				Parameters* inputData = (Parameters*)inputs;
				Parameters* outputData = (Parameters*)output;

				*outputData = new Parameters { intensity = 0.0f, variance = 0.0f };
				// Clamping the sum to at least 1 means weights summing below 1 fade the result
				// toward zero instead of being scaled up. For two inputs with intensity 1.0 and
				// 0.0 and weights 1 and 1, the sum of 2 gives 0.5.
				weightsSum = Mathf.Max(weightsSum, 1.0f);

				for (int i = 0; i < inputCount; ++i) {
					float weight = weights[i] / weightsSum;
					outputData->intensity += inputData[i].intensity * weight;
					outputData->variance += inputData[i].variance * weight;
				}
			}
		}

		public override unsafe void CopyData(byte* dest, out int size) {
			size = UnsafeUtility.SizeOf<Parameters>();
			fixed (void* src = &_parameters)
				UnsafeUtility.MemCpy(dest, src, size);
		}

		public override PostProcessSettingsType GetPostProcessSettingsType() => Type;
	}
}
