/*
 * A creatable asset holding depth-of-field parameters (shutter count, bokeh rotation, and an
 * auto-focus region with a damping speed) as one blittable struct. CopyData writes that struct's
 * raw bytes to a caller's buffer. BlendSettings reads a contiguous array of such structs back to
 * produce one result. The static Type is built once from the class name and is what
 * GetPostProcessSettingsType reports.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing {
	[CreateAssetMenu(fileName = "DepthOfFieldSettings", menuName = "Drasario/Graphics/SRP/PostProcessSettings/DepthOfFieldSettings")]
	public class DepthOfFieldSettings : PostProcessSettings {

		[Serializable] public struct Parameters {
			[SerializeField, Range(1, 12)] public int shutterCount;
            [SerializeField] public float bokehRotation;
			[SerializeField, Range(0.00001f, 20.0f)] public float autoFocusDampingSpeed;
			[SerializeField, Range(0.0f, 1.0f)] public float autoFocusX;
			[SerializeField, Range(0.0f, 1.0f)] public float autoFocusY;
			[SerializeField, Range(0.001f, 1.0f)] public float autoFocusSize;

			public static Parameters Default {
				get { return new Parameters { shutterCount = 6, bokehRotation = 0.0f, autoFocusDampingSpeed = 1.0f, autoFocusX = 0.5f, autoFocusY = 0.5f, autoFocusSize = 0.2f }; }
			}
		}

		[SerializeField] Parameters _parameters = Parameters.Default;
		public static readonly PostProcessSettingsType Type = CreateType(nameof(DepthOfFieldSettings));

		public override void ResetToDefault()
		{
			_parameters = Parameters.Default;
		}

		/// <summary>
		/// No weighting happens here: the first input is copied whole, so weights, weightsSum and
		/// later inputs are ignored. inputCount must be at least 1, because inputs[0] is always
		/// read.
		/// </summary>
		public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output) {
			unsafe {
				Parameters* inputData = (Parameters*)inputs;
				Parameters* outputData = (Parameters*)output;

				*outputData = *inputData;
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
