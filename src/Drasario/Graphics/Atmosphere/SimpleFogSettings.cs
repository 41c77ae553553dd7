/*
 * Holds exponential height-fog parameters in a settings asset and moves them as raw bytes.
 * CopyData writes one Parameters block into a caller buffer. BlendSettings reads an array of such
 * blocks and writes one block that mixes them by normalized weights, with density and height
 * falloff blended in log space.
 */
using Drasario.Common;
using Drasario.Graphics.PostProcessing;
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Graphics.Atmosphere
{
    [CreateAssetMenu(fileName = "SimpleFogSettings", menuName = "Drasario/Graphics/SRP/Settings/SimpleFogSettings")]
    public class SimpleFogSettings : PostProcessSettings
    {
        /// <summary>
        /// Blended and copied by raw memory, so its field layout is the byte layout that CopyData
        /// writes and BlendSettings reads.
        /// </summary>
        [Serializable]
        public struct Parameters
        {
            [SerializeField] public Color color;
            [SerializeField] [Range(0f, 0.01f)] public float density;
            [SerializeField] [Range(0.0001f, 1f)] public float heightFallOff;
            [SerializeField] public float heightOffset;
            [SerializeField] public float luminance;
            public static Parameters Default
            {
                get { return new Parameters() { color = Vector4.one, density = 0.001f, heightFallOff = 0.1f, heightOffset = 0f, luminance = 12000.0f }; }
            }
        }

        [SerializeField]
        private Parameters _parameters = Parameters.Default;
        public static readonly PostProcessSettingsType Type = CreateType(nameof(SimpleFogSettings));

        public override void ResetToDefault()
        {
            _parameters = Parameters.Default;
        }

        /// <summary>
        /// Only density and falloff plus one reach this, so it returns 0 only for values of -1 or
        /// below.
        /// </summary>
        private static float SafeLog(float x)
        {
            return x <= 0f ? 0f : math.log(x);
        }

        /// <summary>
        /// Expects inputCount contiguous Parameters blocks in inputs and one weight per block; a
        /// zero weightsSum would divide by zero.
        /// </summary>
        public unsafe override void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output)
        {
            Parameters* inputParameters = (Parameters*)inputs;
            Parameters* outputParameters = (Parameters*)output;
            outputParameters->color = Vector4.zero;
            outputParameters->density = 0.0f;
            outputParameters->heightFallOff = 0.0f;
            outputParameters->heightOffset = 0.0f;
            outputParameters->luminance = 0.0f;
            for (int i = 0; i < inputCount; ++i)
            {
                var w = weights[i] / weightsSum;
                outputParameters->color += inputParameters[i].color * w;
                outputParameters->density += SafeLog(inputParameters[i].density + 1) * w;
                outputParameters->heightFallOff += SafeLog(SafeLog(inputParameters[i].heightFallOff + 1) + 1) * w;
                outputParameters->heightOffset += inputParameters[i].heightOffset * w;
                outputParameters->luminance += inputParameters[i].luminance * w;
            }

            outputParameters->density = math.exp(outputParameters->density) - 1;
            outputParameters->heightFallOff = math.exp(math.exp(outputParameters->heightFallOff) - 1) - 1;
        }

        /// <summary>
        /// dest must hold at least SizeOf&lt;Parameters&gt; bytes; size reports how many were
        /// written.
        /// </summary>
        public unsafe override void CopyData(byte* dest, out int size)
        {
            size = UnsafeUtility.SizeOf<Parameters>();
            fixed (Parameters* src = &_parameters)
                UnsafeUtility.MemCpy(dest, src, size);
        }

        public override PostProcessSettingsType GetPostProcessSettingsType() { return Type; }
    }
}
