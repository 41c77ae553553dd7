/*
 * Keeps HDR color grading values for a creatable asset, plus an optional 3D lookup texture. The
 * values are intensity, brightness and shadows vectors with link flags, mid point, temperature,
 * tint, hue shift and saturation. The Data property exposes the struct for reading and wholesale
 * replacement, and Equals compares it field by field. CopyData writes the struct's bytes,
 * including the enabled flag, to a caller's buffer; the LUT is a managed reference outside that
 * copy. BlendSettings passes the first input through unchanged.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing {

	[CreateAssetMenu(fileName = "HDRColorGradingSettings", menuName = "Drasario/Graphics/SRP/PostProcessSettings/HDRColorGradingSettings")]
	public class HDRColorGradingSettings : PostProcessSettings {

		[System.Serializable] public struct Parameters {
			/// <summary>
			/// Marked NonSerialized, so the flag is not stored in the asset. It still takes part in
			/// Equals and in the bytes CopyData writes.
			/// </summary>
			[System.NonSerialized] public bool enabled;

			// Color grader
			[SerializeField, Range(0f, 1f)] public float intensity;
			[SerializeField] public Vector3 brightness;
			[SerializeField] public bool brightnessLinked;
			[SerializeField] public Vector3 shadows;
			[SerializeField] public bool shadowsLinked;
			[SerializeField, Range(0.01f, 0.25f)] public float midPoint;
			[SerializeField, Range(-100f, 100f)] public float temperature;
			[SerializeField, Range(-100f, 100f)] public float tint;
			[SerializeField, Range(0f, 1f)] public float hueShift;
			[SerializeField, Range(0f, 2f)] public float saturation;

			public static Parameters Default {
				get
				{
					return new Parameters
					{
						enabled = true,
						intensity = 1f,
						brightness = Vector3.one,
						brightnessLinked = true,
						shadows = new Vector3(0f, 0f, 0f),
						shadowsLinked = false,
						midPoint = 0.1f,
						temperature = 0f,
						tint = 0f,
						hueShift = 0f,
						saturation = 1f
					};
				}
			}

			public bool Equals(Parameters parameters)
			{
				// brightness and shadows use Unity's Vector3 ==, which tolerates tiny differences,
				// while the floats and bools are compared exactly.
				return enabled == parameters.enabled &&
						intensity == parameters.intensity &&
						brightness == parameters.brightness &&
						brightnessLinked == parameters.brightnessLinked &&
						shadows == parameters.shadows &&
						shadowsLinked == parameters.shadowsLinked &&
						midPoint == parameters.midPoint &&
						temperature == parameters.temperature &&
						tint == parameters.tint &&
						hueShift == parameters.hueShift &&
						saturation == parameters.saturation;
			}
		}

		[SerializeField] Parameters _parameters = Parameters.Default;
		public static readonly PostProcessSettingsType Type = CreateType(nameof(HDRColorGradingSettings));

		[SerializeField] Texture3D _lut;

		[HideInInspector]
		public Parameters Data {
			get { return _parameters; }
			set { _parameters = value; }
		}

		[HideInInspector]
		public Texture3D LUT => _lut;

		public override void ResetToDefault()
		{
			_parameters = Parameters.Default;
		}

		/// <summary>
		/// inputCount must be at least 1, since inputs[0] is read; weights and weightsSum play no
		/// part.
		/// </summary>
		public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output) {
			Parameters* inputData = (Parameters*)inputs;
			Parameters* outputData = (Parameters*)output;

			*outputData = *inputData;
		}

		public override unsafe void CopyData(byte* dest, out int size) {
			size = UnsafeUtility.SizeOf<Parameters>();
			fixed (void* src = &_parameters)
				UnsafeUtility.MemCpy(dest, src, size);
		}

		public override PostProcessSettingsType GetPostProcessSettingsType() => Type;
	}
}
