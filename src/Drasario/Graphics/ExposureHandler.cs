/*
 * Keeps a one-element GPU structured buffer holding the camera's exposure values and binds it as a
 * global shader buffer. Create computes an initial exposure from a physical camera and uploads it.
 * UpdateExposure is then called each frame with a command buffer: it recomputes the values on the
 * CPU only when auto exposure is off, and uploads them only when they or the mode changed. The
 * handler struct caches the last computed Exposure and mode, so the caller must keep it and pass
 * it by ref between frames. Dispose releases the buffer, after which UpdateExposure logs an error
 * and returns.
 */
using System;
using System.Runtime.InteropServices;
using Drasario.Common;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct ExposureHandler
    {
        /// <summary>
        /// Structured buffer of exactly one Exposure element; null after Dispose.
        /// </summary>
        public GraphicsBuffer buffer;
        /// <summary>
        /// CPU copy of the last values computed in manual mode, compared against the new values to
        /// skip redundant uploads.
        /// </summary>
        public Exposure exposure;
        /// <summary>
        /// Mode seen on the previous update; a switch from auto to manual forces an upload.
        /// </summary>
        public bool autoExposureEnabled;
        
        /// <summary>
        /// Example with the default camera (f/11, 1/60 s, ISO 100, no compensation): ev100 =
        /// log2(121 × 60) ≈ 12.83, exposure = 1 / (1.2 × 7260) ≈ 1.15e-4, and indirectExposure is
        /// that value times indirectRadianceScale.
        /// </summary>
        public unsafe static ExposureHandler Create(in PhysicalCamera physicalCamera, float indirectRadianceScale) 
        {
            // One element whose stride is the 16-byte size of Exposure; the returned handler owns
            // the buffer and Dispose frees it.
            var buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, UnsafeUtility.SizeOf<Exposure>()) { name = "ExposureBuffer" };

            float ev100 = PhysicalCamera.ComputeEV100(physicalCamera);
            float exposure = PhysicalCamera.ConvertEV100ToExposure(ev100);
            Exposure e = new Exposure()
            {
                ev100           = ev100, 
                exposure        = exposure, 
                indirectExposure= exposure * indirectRadianceScale, 
                indirectScale   = indirectRadianceScale
            };
            
            // Wraps the local e in place as a one-element NativeArray without allocating.
            // Allocator.Invalid marks it as not owning the memory, so it needs no disposal, but it
            // must be consumed before e leaves scope, which SetData does within the call.
            Unity.Collections.NativeArray<Exposure> dataArray = Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<Exposure>(UnsafeUtility.AddressOf(ref e), 1, Unity.Collections.Allocator.Invalid);
            buffer.SetData(dataArray);
            
            // Starts in manual mode with a cached exposure that matches the uploaded data, so a
            // first manual update with an unchanged camera skips the upload.
            return new ExposureHandler()
            {
                buffer              = buffer,
                autoExposureEnabled = false,
                exposure            = e
            };
        }

        /// <summary>
        /// Checks for null first because calling IsValid on a null buffer reference would throw.
        /// </summary>
        public static bool IsValid(in ExposureHandler handler) 
            => handler.buffer != null && handler.buffer.IsValid();

        public unsafe static void UpdateExposure(
            ref ExposureHandler exposureHandler,
            CommandBuffer cmdBuffer,
            in PhysicalCamera camera,
            in ExposureUpdateParameters parameters)
        {
            if (!IsValid(in exposureHandler))
            {
                // Returns without binding, so the global buffer ID stays pointed at whatever was
                // bound before.
                IDrasarioLogger.LogError<GraphicsLogTag>(
                    "Exposure Handler",
                    $"Exposure Buffer is not assigned.");
                return;
            }
            
            // Auto exposure needs the flag in both the enabled and the allowed sets; if either
            // lacks it, the values are computed here on the CPU.
            bool autoExposureEnabled = (parameters.enabledFeatures & DrasarioSRPCamera.FeatureFlags.AutoExposure) > 0
                                       && (parameters.allowedFeatures & DrasarioSRPCamera.FeatureFlags.AutoExposure) > 0;

            // With auto exposure on, nothing is computed or uploaded: the buffer keeps its
            // contents, the cached exposure keeps its last manual value, and only the binding at
            // the end happens.
            if (!autoExposureEnabled)
            {
                Exposure exposure;
                // Reflection cameras take precedence over useFixedExposure. Here exposure is 1 /
                // indirectRadianceScale, so exposure × scale, stored as indirectExposure, is
                // exactly 1; for a scale of 2, exposure is 0.5. ev100 still comes from
                // fixedExposure.
                if (parameters.cameraType == CameraType.Reflection)
                {
                    exposure.ev100              = PhysicalCamera.ConvertExposureToEV100(parameters.fixedExposure);
                    exposure.exposure           = 1.0f / parameters.indirectRadianceScale;
                    exposure.indirectExposure   = 1.0f;
                    exposure.indirectScale      = parameters.indirectRadianceScale;
                }
                else if (parameters.useFixedExposure)
                {
                    // ConvertExposureToEV100 inverts ConvertEV100ToExposure, so ev100 stays
                    // consistent with the fixed value.
                    exposure.ev100              = PhysicalCamera.ConvertExposureToEV100(parameters.fixedExposure);
                    exposure.exposure           = parameters.fixedExposure;
                    exposure.indirectExposure   = parameters.fixedExposure * parameters.indirectRadianceScale;
                    exposure.indirectScale      = parameters.indirectRadianceScale;
                }
                else
                {
                    // Derived from the camera as in Create, but using the current frame's indirect
                    // scale.
                    float ev100                 = PhysicalCamera.ComputeEV100(camera);
                    float exposureVal           = PhysicalCamera.ConvertEV100ToExposure(ev100);
                    exposure.ev100              = ev100;
                    exposure.exposure           = exposureVal;
                    exposure.indirectExposure   = exposureVal * parameters.indirectRadianceScale;
                    exposure.indirectScale      = parameters.indirectRadianceScale;
                }
                
                // The previous flag is still cached at this point. Inside this branch the new flag
                // is false, so the second test is true exactly on the first manual frame after
                // auto exposure, forcing an upload even if the values match the cache.
                if (ExposureChanged(in exposureHandler.exposure, in exposure) 
                    || autoExposureEnabled != exposureHandler.autoExposureEnabled)
                {
                    // Same no-copy wrap of a stack local as in Create; SetData reads it before
                    // exposure leaves scope.
                    Unity.Collections.NativeArray<Exposure> dataArray = Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<Exposure>(UnsafeUtility.AddressOf(ref exposure), 1, Unity.Collections.Allocator.Invalid);
                    exposureHandler.buffer.SetData(dataArray);
                }

                exposureHandler.exposure = exposure;
            }

            exposureHandler.autoExposureEnabled = autoExposureEnabled;
            // Binding happens on every valid call in both modes, so commands recorded after this
            // see this buffer under the global ID.
            cmdBuffer.SetGlobalBuffer(Uniforms.ExposureBuffer, exposureHandler.buffer);
        }

        /// <summary>
        /// Nulling the buffer makes a repeated call skip the dispose and makes IsValid return
        /// false.
        /// </summary>
        public static void Dispose(ref ExposureHandler exposureHandler) 
        {
            if (exposureHandler.buffer != null) 
            {
                exposureHandler.buffer.Dispose();
                exposureHandler.buffer = null;
            }

            exposureHandler.exposure = default;
        }

        /// <summary>
        /// Exact, tolerance-free comparison of all four fields; any difference in any field counts
        /// as a change.
        /// </summary>
        static bool ExposureChanged(in Exposure oldExposure, in Exposure newExposure)
            => oldExposure.ev100            != newExposure.ev100
            || oldExposure.exposure         != newExposure.exposure
            || oldExposure.indirectExposure != newExposure.indirectExposure
            || oldExposure.indirectScale    != newExposure.indirectScale;

        public static class Uniforms
        {
            /// <summary>
            /// Shader property ID resolved once, when the class is first used.
            /// </summary>
            public static int ExposureBuffer = Shader.PropertyToID("drasario_GlobalExposureBuffer");
        }
        
        /// <summary>
        /// Sequential layout with four floats (16 bytes). The field order must match the
        /// shader-side struct that reads drasario_GlobalExposureBuffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Exposure
        {
            public float exposure;
            /// <summary>
            /// Equals exposure × indirectScale in every manual branch of UpdateExposure, including
            /// the reflection case where that product is 1.
            /// </summary>
            public float indirectExposure;
            public float ev100;
            public float indirectScale;
        }

        public struct ExposureUpdateParameters
        {
            public CameraType                   cameraType;
            public float                        indirectRadianceScale;
            public bool                         useFixedExposure;
            /// <summary>
            /// Used as the exposure when useFixedExposure is set, and as the ev100 source for
            /// reflection cameras.
            /// </summary>
            public float                        fixedExposure;
            public DrasarioSRPCamera.FeatureFlags   enabledFeatures;
            public DrasarioSRPCamera.FeatureFlags   allowedFeatures;
        }
    }
}
