/*
 * Stores a tonemapping mode and four tuning values for the GranTurismo curve in a blittable struct
 * on a creatable asset. Data exposes the struct read-only, Equals compares every field exactly,
 * and CopyData writes its bytes to a caller's buffer. BlendSettings does not mix inputs: it passes
 * the first one through. The algorithm enum and the curve values therefore switch as a whole
 * rather than interpolate.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing {
	[CreateAssetMenu(fileName = "TonemappingSettings", menuName = "Drasario/Graphics/SRP/PostProcessSettings/TonemappingSettings")]
	public class TonemappingSettings : PostProcessSettings {
        /// <summary>
        /// The enum is int-sized inside Parameters, so it travels through CopyData as raw bytes
        /// with the rest of the struct.
        /// </summary>
        public enum Algorithm {
            None, // Clamp to 0 - 1
            ACESFitted, // ACES Fitted (Unity's legacy "Filmic" mode)
            GranTurismo // Custom HDR tonemapping curve
        }

        [Serializable] public struct Parameters {
            /// <summary>
            /// The GranTurismo fields are stored whatever mode is chosen; Default starts with None
            /// and the GranTurismo values already filled in.
            /// </summary>
            [SerializeField] public Algorithm algorithm;
            [SerializeField, Range(0f, 5f)] public float granTurismoContrast;
            [SerializeField, Range(0.01f, 1f)] public float granTurismoLinearSectionStart;
            [SerializeField, Range(0f, 1f)] public float granTurismoLinearSectionLength;
            [SerializeField, Range(1f, 3f)] public float granTurismoBlackTightness;

            public static Parameters Default {
                get
                {
                    return new Parameters
                    {
                        algorithm = Algorithm.None,
                        granTurismoContrast = 1f,
                        granTurismoLinearSectionStart = 0.22f,
                        granTurismoLinearSectionLength = 0.4f,
                        granTurismoBlackTightness = 1.33f
                    };
                }
            }

            public bool Equals(Parameters parameters)
            {
                // This is exact float equality, so values that differ even in the last bit count
                // as different.
                return algorithm == parameters.algorithm &&
                    granTurismoContrast == parameters.granTurismoContrast &&
                    granTurismoLinearSectionStart == parameters.granTurismoLinearSectionStart &&
                    granTurismoLinearSectionLength == parameters.granTurismoLinearSectionLength &&
                    granTurismoBlackTightness == parameters.granTurismoBlackTightness;
            }
        }

		[SerializeField] Parameters _parameters = Parameters.Default;
		public static readonly PostProcessSettingsType Type = CreateType(nameof(TonemappingSettings));

		[HideInInspector] public Parameters Data => _parameters;

		public override void ResetToDefault()
		{
			_parameters = Parameters.Default;
		}

		/// <summary>
		/// inputCount must be at least 1, since inputs[0] is read; weights and weightsSum are
		/// ignored.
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
