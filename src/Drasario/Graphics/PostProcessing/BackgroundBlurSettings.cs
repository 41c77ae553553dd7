/*
 * Stores a background blur distance and blends several assets into one distance by normalised
 * weights. When the total weight is below one, the result is pulled toward 1200, so lightly
 * weighted blends fade to that distance. CopyData copies the struct as raw bytes into the caller
 * buffer.
 */
using System;

using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(BackgroundBlurSettings), menuName = "Drasario/Graphics/SRP/PostProcessSettings/" + nameof(BackgroundBlurSettings))]
    public class BackgroundBlurSettings : PostProcessSettings
    {
        public static readonly PostProcessSettingsType Type = CreateType(nameof(BackgroundBlurSettings));

        [Serializable]
        public struct Parameters
        {
            [SerializeField, Range(0, 2000)] 
            public float distance;

            public static Parameters Default => new Parameters
            {
                distance = 700
            };
        }
        
        [SerializeField]
        private Parameters _parameters = Parameters.Default;

        public override void ResetToDefault()
        {
            _parameters = Parameters.Default;
        }

        public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output)
        {
            Parameters* inputStructs = (Parameters*)inputs;
            Parameters* outputStruct = (Parameters*)output;

            // Reset first because the loop adds to it.
            outputStruct->distance = 0.0f;
            
            for (int i = 0; i < inputCount; i++)
            {
                // Normalising by weightsSum means weightsSum must not be zero.
                float weight = weights[i] / weightsSum;
                outputStruct->distance += inputStructs[i].distance * weight;
            }

            // With a partial total weight, Lerp(1200, d, w) mixes in the fallback distance.
            // Example: a blended 700 at weightsSum 0.5 gives 950, and near 0 it tends to 1200.
            if (weightsSum < 1.0f)
            {
                outputStruct->distance = Mathf.Lerp(1200.0f, outputStruct->distance, weightsSum);
            }
        }
        
        public override unsafe void CopyData(byte* dest, out int size)
        {
            size = Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<Parameters>();
            fixed (void* src = &_parameters)
            {
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemCpy(dest, src, size);
            }
        }
        
        public override PostProcessSettingsType GetPostProcessSettingsType()
        {
            return Type;
        }
    }
}
