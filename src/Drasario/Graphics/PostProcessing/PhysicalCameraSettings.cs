/*
 * Wraps one PhysicalCamera value in a creatable asset: f-stop, shutter speed, ISO, exposure
 * compensation, auto-focus flag and focus, as read by the blend. The value is seeded from
 * DrasarioSRPCamera's default at construction and again on reset. Data exposes it read-only,
 * CopyData writes its raw bytes, and BlendSettings averages a contiguous array of them.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing {
    [CreateAssetMenu(fileName = "PhysicalCameraSettings", menuName = "Drasario/Graphics/SRP/PostProcessSettings/PhysicalCameraSettings")]
    public class PhysicalCameraSettings : PostProcessSettings {

        public static readonly PostProcessSettingsType Type = CreateType(nameof(PhysicalCameraSettings));

        [SerializeField]
        private PhysicalCamera _parameters;

        public PhysicalCameraSettings() {
            _parameters = DrasarioSRPCamera.GetDefaultPhysicalCamera();
        }

        [HideInInspector]
        public PhysicalCamera Data {
            get { return _parameters; }
        }

        public override void ResetToDefault() {
            _parameters = DrasarioSRPCamera.GetDefaultPhysicalCamera();
        }

        public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output) {
            unsafe {
                PhysicalCamera* inputData = (PhysicalCamera*)inputs;
                PhysicalCamera* outputData = (PhysicalCamera*)output;

                *outputData = new PhysicalCamera(0.0f, 0.0f, 0.0f, 0.0f, false, 0.0f);

                outputData->fStop = 0.0f;
                for (int i = 0; i < inputCount; ++i) {
                    // weightsSum is used without a clamp here. F-stops 2 and 8 at weights 1 and 3
                    // with a sum of 4 give 0.5 + 6 = 6.5.
                    float weight = weights[i] / weightsSum;
                    outputData->fStop += inputData[i].fStop * weight;
                    outputData->shutterSpeed += inputData[i].shutterSpeed * weight;
                    outputData->iso += inputData[i].iso * weight;
                    outputData->exposureCompensation += inputData[i].exposureCompensation * weight;
                    // autoFocus is not blended; it is taken from the first input on each pass.
                    outputData->autoFocus = (*inputData).autoFocus;
                    outputData->focus += inputData[i].focus * weight;
                }
            }
        }

        public override unsafe void CopyData(byte* dest, out int size) {
            size = UnsafeUtility.SizeOf<PhysicalCamera>();
            fixed (void* src = &_parameters)
                UnsafeUtility.MemCpy(dest, src, size);
        }

        public override PostProcessSettingsType GetPostProcessSettingsType() => Type;
    }
}
