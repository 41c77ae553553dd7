/*
 * Mirrors a PhysicalCamera into a two-element GPU structured buffer and binds it as a global
 * shader buffer. Create fills both elements with the same camera. UpdatePhysicalCamera, called
 * each frame with a command buffer, uploads only when the camera's exposure or focus fields or the
 * auto-exposure mode changed since the last call, and rebinds the buffer on every valid call. The
 * handler caches the last camera and mode, so the caller must keep it and pass it by ref between
 * calls; Dispose frees the buffer.
 */
using System.Diagnostics.CodeAnalysis;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct PhysicalCameraHandler 
    {
        /// <summary>
        /// Two PhysicalCamera elements; in manual mode both hold the same camera.
        /// </summary>
        public GraphicsBuffer buffer;
        public PhysicalCamera physicalCamera;
        public bool autoExposureEnabled;

        /// <summary>
        /// f/11, 1/60 s, ISO 100, no compensation, autofocus on, focus 4.
        /// </summary>
        public static PhysicalCamera GetDefaultPhysicalCamera() 
            => new PhysicalCamera(11, 1.0f / 60.0f, 100.0f, 0.0f, true, 4.0f);

        public static PhysicalCameraHandler Create(in PhysicalCamera physicalCamera) 
        {
            // The stride is the same value as PhysicalCamera.Stride.
            GraphicsBuffer buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 2, UnsafeUtility.SizeOf<PhysicalCamera>()){ name = "PhysicalCameraBuffer" };
            {
                using Unity.Collections.NativeArray<PhysicalCamera> dataArray = new Unity.Collections.NativeArray<PhysicalCamera>(2, Unity.Collections.Allocator.Temp);
                // The Temp array is disposed by the using declaration at the end of this block,
                // after SetData has read it.
                dataArray[0] = physicalCamera;
                dataArray[1] = physicalCamera;
                buffer.SetData(dataArray);
            }
            return new PhysicalCameraHandler()
            {
                buffer = buffer, physicalCamera = physicalCamera, autoExposureEnabled = false
            };
        }

        public static bool IsValid(in PhysicalCameraHandler handler) 
            => handler.buffer != null && handler.buffer.IsValid();

        public static void UpdatePhysicalCamera(
            ref PhysicalCameraHandler   handler, 
            CommandBuffer               cmdBuffer, 
            in PhysicalCamera           physicalCamera,
            DrasarioSRPCamera.FeatureFlags  allowedFeatures,
            DrasarioSRPCamera.FeatureFlags  enabledFeatures)
        {
            // Returns silently, without binding, when there is no command buffer or no live GPU
            // buffer.
            if (cmdBuffer == null
                || handler.buffer == null 
                || !handler.buffer.IsValid()
                )
            {
                return;
            }
            
            // Auto exposure requires the flag in both sets; note that allowedFeatures comes before
            // enabledFeatures in this method's parameters.
            bool autoExposureEnabled = (enabledFeatures & DrasarioSRPCamera.FeatureFlags.AutoExposure) > 0
                                       && (allowedFeatures & DrasarioSRPCamera.FeatureFlags.AutoExposure) > 0;
            
            
            if (PhysicalCameraChanged(physicalCamera, handler.physicalCamera) 
                || autoExposureEnabled != handler.autoExposureEnabled)
            {
                // Manual mode writes both elements; with auto exposure only element 0 is written,
                // and element 1 keeps its previous contents.
                if (!autoExposureEnabled)
                {
                    using Unity.Collections.NativeArray<PhysicalCamera> dataArray = new Unity.Collections.NativeArray<PhysicalCamera>(2, Unity.Collections.Allocator.Temp);
                    dataArray[0] = physicalCamera;
                    dataArray[1] = physicalCamera;
                    handler.buffer.SetData(dataArray);
                }
                else
                {
                    using Unity.Collections.NativeArray<PhysicalCamera> dataArray = new Unity.Collections.NativeArray<PhysicalCamera>(1, Unity.Collections.Allocator.Temp);
                    dataArray[0] = physicalCamera;
                    handler.buffer.SetData(dataArray);
                }
            }

            // Cached after the comparison, so the next call compares against this frame's values.
            handler.autoExposureEnabled = autoExposureEnabled;
            handler.physicalCamera = physicalCamera;
            cmdBuffer.SetGlobalBuffer(Uniforms.PhysicalCameraBuffer, handler.buffer);
        }

        public static void Dispose(ref PhysicalCameraHandler hanlder) 
        {
            if (hanlder.buffer != null) 
            {
                hanlder.buffer.Dispose();
                hanlder.buffer = null;
            }

            hanlder.physicalCamera = default;
        }

        /// <summary>
        /// autoFocus is not compared, so changing only that field does not trigger an upload,
        /// though the handler still caches the new camera.
        /// </summary>
        static bool PhysicalCameraChanged(PhysicalCamera oldPhysicalCamera, PhysicalCamera newPhysicalCamera) 
            => newPhysicalCamera.fStop                  != oldPhysicalCamera.fStop
               || newPhysicalCamera.shutterSpeed        != oldPhysicalCamera.shutterSpeed
               || newPhysicalCamera.iso                 != oldPhysicalCamera.iso
               || newPhysicalCamera.exposureCompensation != oldPhysicalCamera.exposureCompensation
               || newPhysicalCamera.focus               != oldPhysicalCamera.focus;

        public static class Uniforms
        {
            public static int PhysicalCameraBuffer = Shader.PropertyToID("drasario_GlobalPhysicalCameraBuffer");
        }
    }
}
