/*
 * Holds ambient occlusion settings (radius, falloff range, thin-occluder compensation and a final
 * power) for a creatable asset as one blittable struct. CopyData writes the struct's bytes out,
 * and BlendSettings builds a field-by-field weighted average of a contiguous array of them.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing {
	[CreateAssetMenu(fileName = "GTAOSettings", menuName = "Drasario/Graphics/SRP/PostProcessSettings/GTAOSettings")]
	public class GTAOSettings : PostProcessSettings {

		[Serializable] public struct Parameters {
			[SerializeField, Range(0.01f, 6.0f)] public float radius;
			[SerializeField, Range(0.01f, 1.0f)] public float falloffRange;
			[SerializeField, Range(0.0f, 0.2f)] public float thinOccluderCompensation;
			[SerializeField, Range(0.5f, 5.0f)] public float finalValuePower;

			public static Parameters Default {
				get { return new Parameters { radius = 2.0f, falloffRange = 0.615f, thinOccluderCompensation = 0.04f, finalValuePower = 2.2f }; }
			}
		}

		[SerializeField] Parameters _parameters = Parameters.Default;
		public static readonly PostProcessSettingsType Type = CreateType(nameof(GTAOSettings));

		public override void ResetToDefault()
		{
			_parameters = Parameters.Default;
		}

		public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output) {
			unsafe {
			   Parameters* inputData = (Parameters*)inputs;
			   Parameters* outputData = (Parameters*)output;

			   *outputData = new Parameters { radius = 0.0f };
			   // With the sum clamped to at least 1, radius 2.0 at weight 0.25 alone gives 0.5.
			   // Radii 2.0 and 4.0 at weights 1 and 3 give 0.5 + 3.0 = 3.5.
			   weightsSum = Mathf.Max(weightsSum, 1.0f);

			   for (int i = 0; i < inputCount; ++i) {
					float weight = weights[i] / weightsSum;
					outputData->radius += inputData[i].radius * weight;
					outputData->falloffRange += inputData[i].falloffRange * weight;
					outputData->thinOccluderCompensation += inputData[i].thinOccluderCompensation * weight;
					outputData->finalValuePower += inputData[i].finalValuePower * weight;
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
