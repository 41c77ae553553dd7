/*
 * Stores bloom parameters plus a dirt mask texture and blends several bloom assets into one
 * parameter struct. Radius, intensity, soft knee and dirt intensity fade toward zero when the
 * total weight is below one. The threshold is instead a true weighted average pulled toward 4.
 * Only the Parameters struct goes through CopyData and BlendSettings; the dirt mask is read
 * separately through DirtMask.
 */
using System;

using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(BloomSettings), menuName = "Drasario/Graphics/SRP/PostProcessSettings/" + nameof(BloomSettings))]
    public class BloomSettings : PostProcessSettings
    {
        public static readonly PostProcessSettingsType Type = CreateType(nameof(BloomSettings));

        [Serializable]
        public struct Parameters
        {
            [SerializeField, Range(0.1f, 8f)] 
            public float radius;
        
            [SerializeField, Range(0f, 2f)] 
            public float intensity;
        
            [SerializeField, Range(0, 10)] 
            public float threshold;
            
            [SerializeField, Range(0f, 1f)] 
            public float softKnee;

            [SerializeField, Range(0, 1)] 
            public float dirtIntensity;

            public static Parameters Default => new Parameters
            {
                radius = 5f,
                intensity = 0.05f,
                threshold = 2.5f,
                softKnee = 0.5f,
                dirtIntensity = 0f
            };
        }

        [SerializeField]
        private Parameters _parameters = Parameters.Default;

        [SerializeField]
        private Texture _dirtMask;

        /// <summary>
        /// Kept outside Parameters, so blending never mixes textures; the asset's own mask is what
        /// DirtMask returns.
        /// </summary>
        [HideInInspector]
        public Texture DirtMask => _dirtMask;

        public override void ResetToDefault()
        {
            _parameters = Parameters.Default;
            // Reset also drops the mask reference, not just the numeric parameters.
            _dirtMask = null;
        }

        public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output)
        {
            Parameters* inputStructs = (Parameters*)inputs;
            Parameters* outputStruct = (Parameters*)output;

            *outputStruct = new Parameters
            {
                radius = 0f,
                intensity = 0f,
                dirtIntensity = 0f,
                threshold = 0f,
                softKnee = 0f,
            };
            
            // Dividing by at least 1 means a total weight under one scales these values down
            // instead of renormalising them. Example: a single input with weight 0.5 and intensity
            // 0.2 gives 0.2 * 0.5 / 1 = 0.1.
            float weightsSumClampedAboveOne = Mathf.Max(weightsSum, 1.0f);
            
            for (int i = 0; i < inputCount; i++)
            {
                float weight = weights[i] / weightsSumClampedAboveOne;

                outputStruct->radius            += inputStructs[i].radius           * weight;
                outputStruct->intensity         += inputStructs[i].intensity        * weight;
                outputStruct->softKnee          += inputStructs[i].softKnee         * weight;
                outputStruct->dirtIntensity     += inputStructs[i].dirtIntensity    * weight;

                // The threshold uses the raw weightsSum, so it stays a true average at any total
                // weight (weightsSum must not be zero); the fade is applied after the loop
                // instead.
                float weightInv = weights[i] / weightsSum;
                outputStruct->threshold         += inputStructs[i].threshold        * weightInv;
            }

            // Example: threshold 2.5 at weightsSum 0.5 gives Lerp(4, 2.5, 0.5) = 3.25, so a weakly
            // weighted blend raises the threshold toward 4.
            if (weightsSum < 1.0f)
            {
                outputStruct->threshold = Mathf.Lerp(4.0f, outputStruct->threshold, weightsSum);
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
