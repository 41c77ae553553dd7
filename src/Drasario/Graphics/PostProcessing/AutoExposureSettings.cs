/*
 * Holds auto exposure parameters in a creatable asset and blends several of them into one result.
 * The Parameters struct contains only floats, so CopyData writes it into a caller buffer as raw
 * bytes and BlendSettings reads a packed run of such structs back from raw bytes. The exposure
 * curve lives outside the struct, so it is neither copied nor blended, and ResetToDefault restores
 * both the struct and the curve.
 */
using System;

using Drasario.Core;

using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(AutoExposureSettings), menuName = "Drasario/Graphics/SRP/PostProcessSettings/" + nameof(AutoExposureSettings))]
    public class AutoExposureSettings : PostProcessSettings
    {
        /// <summary>
        /// Created once per class from the class name and handed out by GetPostProcessSettingsType.
        /// </summary>
        public static readonly PostProcessSettingsType Type = CreateType(nameof(AutoExposureSettings));

        [Serializable]
        public struct Parameters
        {
        
            [SerializeField, Range(0, 10)]
            public float speedUp;
        
            [SerializeField, Range(0, 10)]
            public float speedDown;
        
            [SerializeField, Range(0f, 1f)]
            public float darkPixelsToIgnore;
        
            [SerializeField, Range(0f, 1f)]
            public float lightPixelsToIgnore;
        
            [SerializeField, Range(0f, 1f)]
            public float targetX;
            
            [SerializeField, Range(0f, 1f)]
            public float targetY;
            
            [SerializeField, Range(0.001f, 1f)]
            public float targetSize;

            /// <summary>
            /// A property, so each read builds a fresh copy and no caller can change the shared
            /// defaults.
            /// </summary>
            public static Parameters Default => new Parameters
            {
                speedUp = 4f,
                speedDown = 1f,
                darkPixelsToIgnore = 0.1f,
                lightPixelsToIgnore = 0.9f,
                targetX = 0.5f,
                targetY = 0.5f,
                targetSize = 1f
            };
        }
        
        /// <summary>
        /// Lowest and highest average luminance; both ends are converted to EV100 to span the
        /// default exposure curve.
        /// </summary>
        public static readonly Vector2 MinMaxLuminance = new Vector2(0.00001f, 150000);

        public AnimationCurve ExposureCurve => _exposureCurve;

        public static readonly float EV_CURVE_HALF_RANGE = 15f;

        [SerializeField]
        private Parameters _parameters = Parameters.Default;
        
        /// <summary>
        /// AnimationCurve.Constant takes start time, end time and value, so the default curve is
        /// flat at 0 across the EV100 range of MinMaxLuminance.
        /// </summary>
        [SerializeField]
        private AnimationCurve _exposureCurve = AnimationCurve.Constant(PhysicalCamera.ComputeEV100FromAvgLuminance(MinMaxLuminance.x), PhysicalCamera.ComputeEV100FromAvgLuminance(MinMaxLuminance.y), 0f);

        public override void ResetToDefault()
        {
            _parameters = Parameters.Default;
            // Must match the field initializer, or a reset asset would differ from a freshly
            // created one.
            _exposureCurve = AnimationCurve.Constant(PhysicalCamera.ComputeEV100FromAvgLuminance(MinMaxLuminance.x), PhysicalCamera.ComputeEV100FromAvgLuminance(MinMaxLuminance.y), 0f);
        }

        /// <summary>
        /// inputs holds inputCount Parameters structs back to back, and weights[i] belongs to
        /// struct i. Each weight is divided by weightsSum, so the output is a normalised weighted
        /// average, and weightsSum must not be zero. Example: weights 1 and 3 (sum 4) with speedUp
        /// 2 and 6 give 2*0.25 + 6*0.75 = 5.
        /// </summary>
        public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output)
        {
            Parameters* inputStructs = (Parameters*)inputs;
            // The output is zeroed first because the loop only adds to it with +=.
            Parameters* outputStruct = (Parameters*)output;

            *outputStruct = new Parameters
            {
                speedUp = 0,
                speedDown = 0,
                darkPixelsToIgnore = 0,
                lightPixelsToIgnore = 0,
                targetX = 0,
                targetY = 0,
                targetSize = 0
            };
            
            for (int i = 0; i < inputCount; i++)
            {
                float weight = weights[i] / weightsSum;

                outputStruct->speedUp                += inputStructs[i].speedUp              * weight;
                outputStruct->speedDown              += inputStructs[i].speedDown            * weight;
                outputStruct->darkPixelsToIgnore     += inputStructs[i].darkPixelsToIgnore   * weight;
                outputStruct->lightPixelsToIgnore    += inputStructs[i].lightPixelsToIgnore  * weight;
                outputStruct->targetX                += inputStructs[i].targetX              * weight;
                outputStruct->targetY                += inputStructs[i].targetY              * weight;
                outputStruct->targetSize             += inputStructs[i].targetSize           * weight;
            }
        }
        
        /// <summary>
        /// dest must have room for at least SizeOf&lt;Parameters&gt; bytes. fixed pins the field so
        /// its address cannot move during the MemCpy, and size tells the caller how many bytes were
        /// written.
        /// </summary>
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
