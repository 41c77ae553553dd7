/*
 * Holds local tonemapping controls for a creatable asset in a blittable struct: shadows,
 * highlights, exposure and exposure sigma, each in 0 to 1. CopyData copies the struct's bytes to a
 * caller's buffer, and BlendSettings forms a weighted sum of a contiguous array of such structs.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing {
    [CreateAssetMenu(fileName = "LocalTonemappingSettings", menuName = "Drasario/Graphics/SRP/PostProcessSettings/LocalTonemappingSettings")]
    public class LocalTonemappingSettings : PostProcessSettings {

        [Serializable] public struct Parameters {
            [SerializeField, Range(0.0f, 1.0f)] public float shadows;
            [SerializeField, Range(0.0f, 1.0f)] public float highlights;
            [SerializeField, Range(0.0f, 1.0f)] public float exposure;
            [SerializeField, Range(0.0f, 1.0f)] public float exposureSigma;

            public static Parameters Default {
                get { return new Parameters { shadows = 0.2f, highlights = 0.2f, exposure = 0.5f, exposureSigma = 0.35f }; }
            }
        }

        [SerializeField] Parameters _parameters = Parameters.Default;
        public static readonly PostProcessSettingsType Type = CreateType(nameof(LocalTonemappingSettings));

        public override void ResetToDefault()
        {
            _parameters = Parameters.Default;
        }

        /// <summary>
        /// Like the other blends, weightsSum is clamped to at least 1. A sum of 0 leaves every result
        /// at 0, and a sum below 1 does not scale the values up. For example, shadows 0.2 with
        /// weight 0.5 and sum 0.5 gives 0.1.
        /// </summary>
        public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output) {
            unsafe {
                Parameters* inputData = (Parameters*)inputs;
                Parameters* outputData = (Parameters*)output;

                // All four of the struct's fields are reset here, so nothing from an earlier use
                // of the output buffer enters the sums.
                outputData->shadows = 0.0f;
                outputData->highlights = 0.0f;
                outputData->exposure = 0.0f;
                outputData->exposureSigma = 0.0f;
                for (int i = 0; i < inputCount; ++i) {
                    // The clamp is applied on every iteration instead of once beforehand, which
                    // gives the same result. Two inputs with exposure 0.5 and 0.9 at weights 1 and
                    // 1 give a divisor of 2, and 0.25 + 0.45 = 0.7.
                    float weight = weights[i] / math.max(weightsSum, 1.0f);
                    outputData->shadows += inputData[i].shadows * weight;
                    outputData->highlights += inputData[i].highlights * weight;
                    outputData->exposure += inputData[i].exposure * weight;
                    outputData->exposureSigma += inputData[i].exposureSigma * weight;
                }
            }
        }

        /// <summary>
        /// The bytes written follow the Parameters layout that BlendSettings reads through its
        /// inputs pointer. size reports how many bytes were written, which is one Parameters.
        /// </summary>
        public override unsafe void CopyData(byte* dest, out int size) {
            size = UnsafeUtility.SizeOf<Parameters>();
            fixed (void* src = &_parameters)
                UnsafeUtility.MemCpy(dest, src, size);
        }

        public override PostProcessSettingsType GetPostProcessSettingsType() => Type;
    }
}
