/*
 * Holds a single grading intensity for a creatable asset, plus a 2D grading lookup texture.
 * CopyData writes only the intensity struct, leaving the texture to GradingLUT. BlendSettings
 * averages intensity across a contiguous array of structs.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing {
    [CreateAssetMenu (fileName = "SimpleColorGradingSettings", menuName="Drasario/Graphics/SRP/PostProcessSettings/SimpleColorGradingSettings")]
    public class SimpleColorGradingSettings : PostProcessSettings {

		[Serializable] public struct Parameters {
			[SerializeField, Range(0.0f, 2.0f)] public float intensity;

			public static Parameters Default {
				get { return new Parameters { intensity = 1.0f }; }
			}
		}

        [SerializeField] Parameters _parameters = Parameters.Default;
		[SerializeField] Texture2D _gradingLUT;
		public static readonly PostProcessSettingsType Type = CreateType(nameof(SimpleColorGradingSettings));

		public Texture2D GradingLUT => _gradingLUT;

		public override void ResetToDefault()
		{
			_parameters = Parameters.Default;
		}

		public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output) {
			unsafe {
			   Parameters* inputData = (Parameters*)inputs;
			   Parameters* outputData = (Parameters*)output;

			   *outputData = *inputData;
			   outputData->intensity = 0f;
			   // Intensities 2.0 and 1.0 at weights 0.5 and 0.5 sum to 1 and give 1.5. A single
			   // input at weight 0.3 keeps the divisor at 1 and gives 0.3 times its intensity.
			   weightsSum = Mathf.Max(weightsSum, 1f);

			   for (int i = 0; i < inputCount; ++i) {
					float weight = weights[i] / weightsSum;
					outputData->intensity += inputData[i].intensity * weight;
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
