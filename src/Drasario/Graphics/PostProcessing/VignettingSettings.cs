/*
 * Holds vignette intensity and color for a creatable asset, alongside a mask texture exposed
 * through Mask that CopyData does not include. BlendSettings weights intensity across a contiguous
 * array of structs and takes the color from the first input.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing {
    [CreateAssetMenu(fileName = "VignettingSettings", menuName = "Drasario/Graphics/SRP/PostProcessSettings/VignettingSettings")]
    public class VignettingSettings : PostProcessSettings {

		[Serializable] public struct Parameters {
			[SerializeField, Range(0.0f, 1.0f)] public float intensity;
			[SerializeField] public Color color;

			public static Parameters Default {
				get { return new Parameters { intensity = 1.0f, color = Color.black }; }
			}
		}

		[SerializeField] Parameters _parameters = Parameters.Default;
		public static readonly PostProcessSettingsType Type = CreateType(nameof(VignettingSettings));

        [SerializeField] Texture2D _mask;

        public Texture2D Mask => _mask;

        public override void ResetToDefault()
		{
			_parameters = Parameters.Default;
		}

		public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output) {
			unsafe {
				Parameters* inputData = (Parameters*)inputs;
				Parameters* outputData = (Parameters*)output;

				*outputData = *inputData;
				// Intensities 1.0 and 0.5 at weights 0.5 and 0.5 give 0.75, with the first input's
				// color kept. Weights summing below 1 are not scaled up, since the divisor is
				// clamped to at least 1.
				outputData->intensity = 0.0f;
				weightsSum = Mathf.Max(weightsSum, 1.0f);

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
