/*
 * Implements the XeSS processor operations on top of native wrappers. Query and setter calls pass
 * straight through to LibXeSSWrapper with their pointers. Initialize and Execute convert the
 * managed parameter structs into sequential-layout native structs and copy them into per-context
 * unmanaged slots obtained from AllocEventParam. They then enqueue a Unity plugin event on a
 * CommandBuffer that carries a pointer to the event record. Both return success once the event is
 * queued, not when the native work finishes. GetInitParams instead calls the plugin synchronously
 * through a temporary unmanaged buffer and converts the result back into the managed struct.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;
using UnityEngine.Assertions;
using UnityEngine.Rendering;
using Unity.Collections.LowLevel.Unsafe;
using Object = System.Object;

namespace Intel
{
    public static class XeSSVK
    {
        /// <summary>
        /// Every pointer argument is handed through unchanged, so the caller owns the memory it
        /// points to and must keep it valid for the duration of the call.
        /// </summary>
        internal class Processer_VK : XeSS.Processer
        {
            public override XeSS.xess_result_t GetIntelXeFXVersion(IntPtr hContext, IntPtr pVersion)
            {
                return LibXeSSWrapper.xessGetIntelXeFXVersion(hContext, pVersion);
            }

            public override XeSS.xess_result_t GetProperties(IntPtr hContext, IntPtr pOutputResolution, IntPtr pBindingProperties)
            {
                return LibXeSSWrapper.xessGetProperties(hContext, pOutputResolution, pBindingProperties);
            }

            public override XeSS.xess_result_t GetInputResolution(IntPtr hContext, IntPtr pOutputResolution, XeSS.xess_quality_settings_t qualitySettings, IntPtr pInputResolution)
            {
                return LibXeSSWrapper.xessGetInputResolution(hContext,
                    pOutputResolution,
                    qualitySettings,
                    pInputResolution);
            }

            public override XeSS.xess_result_t GetOptimalInputResolution(IntPtr hContext,
                IntPtr pOutputResolution,
                XeSS.xess_quality_settings_t qualitySettings,
                IntPtr pInputResolutionOptimal,
                IntPtr pInputResolutionMin,
                IntPtr pInputResolutionMax)
            {
                return LibXeSSWrapper.xessGetOptimalInputResolution(hContext,
                    pOutputResolution,
                    qualitySettings,
                    pInputResolutionOptimal,
                    pInputResolutionMin,
                    pInputResolutionMax);
            }

            /// <summary>
            /// The Get forms write their results through the caller's pX and pY pointers, while the
            /// Set forms below pass plain float values.
            /// </summary>
            public override XeSS.xess_result_t GetJitterScale(IntPtr hContext, IntPtr pX, IntPtr pY)
            {
                return LibXeSSWrapper.xessGetJitterScale(hContext, pX, pY);
            }

            public override XeSS.xess_result_t GetVelocityScale(IntPtr hContext, IntPtr pX, IntPtr pY)
            {
                return LibXeSSWrapper.xessGetVelocityScale(hContext, pX, pY);
            }

            public override XeSS.xess_result_t SetJitterScale(IntPtr hContext, float x, float y)
            {
                return LibXeSSWrapper.xessSetJitterScale(hContext, x, y);
            }

            public override XeSS.xess_result_t SetVelocityScale(IntPtr hContext, float x, float y)
            {
                return LibXeSSWrapper.xessSetVelocityScale(hContext, x, y);
            }

            public override XeSS.xess_result_t SetLoggingCallback(IntPtr hContext, XeSS.xess_logging_level_t loggingLevel, IntPtr loggingCallback)
            {
                return LibXeSSWrapper.xessSetLoggingCallback(hContext, loggingLevel, loggingCallback);
            }

            public override XeSS.xess_result_t IsOptimalDriver(IntPtr hContext)
            {
                return LibXeSSWrapper.xessIsOptimalDriver(hContext);
            }
            /// <summary>
            /// Reads the context's initialization parameters synchronously: a buffer of the native
            /// struct's size is allocated, filled by the plugin, marshalled into
            /// xess_native_init_params_t, converted into the managed out struct and freed before
            /// the plugin's result code is returned.
            /// </summary>
            public override XeSS.xess_result_t GetInitParams(XeSS.xess_context_handle_t hContext, out XeSS.xess_init_params_t pInitParams)
            {
                IntPtr pNativeParams = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(xess_native_init_params_t)));
                if(pNativeParams != IntPtr.Zero)
                {
                    var ret = LibXeSSUnityPluginWrapper.RenderingPlugin_xessGetInitParams(hContext.context, pNativeParams);
                    // PtrToStructure copies the bytes into a managed value, so freeing the
                    // unmanaged buffer afterwards does not affect nativeParams.
                    var nativeParams = (xess_native_init_params_t)Marshal.PtrToStructure(pNativeParams, typeof(xess_native_init_params_t));
                    // Fields that to_xess_init_params_t does not assign keep their default values.
                    pInitParams = default(XeSS.xess_init_params_t);
                    // The managed struct is passed by reference, so the fields assigned inside
                    // this call reach pInitParams.
                    nativeParams.to_xess_init_params_t(ref pInitParams);
                    
                    Marshal.FreeHGlobal(pNativeParams);
                    return ret;
                }
                // With no buffer the plugin is never called; pInitParams is still defaulted
                // because an out parameter must be assigned on every path, and the
                // wrapper-specific code tells this apart from native failures.
                pInitParams = default(XeSS.xess_init_params_t);
                return XeSS.xess_result_t.XESS_RESULT_ERROR_CSHARP_WRAPPER;
            }

            /// <summary>
            /// Queues XeSS initialization on commandBuffer instead of running it now; a null buffer
            /// returns XESS_RESULT_ERROR_CSHARP_INVALID_ARGUMENT before any event slot is
            /// allocated.
            /// </summary>
            public override unsafe XeSS.xess_result_t Initialize(XeSS.xess_context_handle_t hContext, CommandBuffer commandBuffer, XeSS.xess_init_params_t pInitParams)
            {
                if(commandBuffer != null)
                {
                    // AllocEventParam returns an index into the context's paired slot arrays:
                    // pNativeParams_internal holds the converted parameters and
                    // pEventParams_internal holds the event record that points at them.
                    int eventIndex = hContext.AllocEventParam();
                    // Both slots must be allocated; if either pointer is zero nothing is queued
                    // and the wrapper error is returned.
                    if(hContext.pEventParams_internal[eventIndex] != IntPtr.Zero &&
                        hContext.pNativeParams_internal[eventIndex] != IntPtr.Zero)
                    {
                        // The plugin event runs when the command buffer executes, after this
                        // method has returned, so nativeParams and eventParams are copied byte for
                        // byte into the unmanaged slots rather than passed as pointers to these
                        // locals.
                        var nativeParams = new xess_native_init_params_t(pInitParams);
                        UnsafeUtility.MemCpy((void*)hContext.pNativeParams_internal[eventIndex], 
                            &nativeParams, 
                            UnsafeUtility.SizeOf(typeof(xess_native_init_params_t)));

                        XeSS.xess_event_params_t eventParams = new XeSS.xess_event_params_t();
                        eventParams.pParams = hContext.pNativeParams_internal[eventIndex];
                        eventParams.hContext = hContext.context;
                        // The result field starts as XESS_RESULT_ERROR_UNKNOWN; the value this
                        // method returns only reports that the event was queued.
                        eventParams.result = XeSS.xess_result_t.XESS_RESULT_ERROR_UNKNOWN;
                        UnsafeUtility.MemCpy((void*)hContext.pEventParams_internal[eventIndex], 
                            &eventParams, 
                            UnsafeUtility.SizeOf(typeof(XeSS.xess_event_params_t)));
                        // The plugin supplies the callback, which receives the event slot pointer,
                        // and that record in turn points at the native parameter slot; the event
                        // ID is NativeGraphicsHelper.UnityPluginEventID_XeSS.
                        commandBuffer.IssuePluginEventAndData(LibXeSSUnityPluginWrapper.RenderingPlugin_GetXeSSInitializeEvent(),
                            Drasario.Graphics.NativeGraphicsHelper.UnityPluginEventID_XeSS,
                            hContext.pEventParams_internal[eventIndex]);
                        
                        return XeSS.xess_result_t.XESS_RESULT_SUCCESS;
                    }
                    return XeSS.xess_result_t.XESS_RESULT_ERROR_CSHARP_WRAPPER;
                }
                return XeSS.xess_result_t.XESS_RESULT_ERROR_CSHARP_INVALID_ARGUMENT;
            }

            /// <summary>
            /// Follows the same slot-and-event sequence as Initialize, with
            /// xess_native_execute_params_t as the payload and optional profiler samples around the
            /// event.
            /// </summary>
            public override unsafe XeSS.xess_result_t Execute(XeSS.xess_context_handle_t hContext, CommandBuffer commandBuffer, XeSS.xess_execute_params_t pExecParams)
            {
                int eventIndex = hContext.AllocEventParam();
                if(hContext.pEventParams_internal[eventIndex] != IntPtr.Zero &&
                        hContext.pNativeParams_internal[eventIndex] != IntPtr.Zero)
                {
                    var nativeParams = new xess_native_execute_params_t(pExecParams);
                    UnsafeUtility.MemCpy((void*)hContext.pNativeParams_internal[eventIndex], 
                        &nativeParams, 
                        UnsafeUtility.SizeOf(typeof(xess_native_execute_params_t)));

                    XeSS.xess_event_params_t eventParams = new XeSS.xess_event_params_t();
                    eventParams.pParams = hContext.pNativeParams_internal[eventIndex];
                    eventParams.hContext = hContext.context;
                    eventParams.result = XeSS.xess_result_t.XESS_RESULT_ERROR_UNKNOWN;
                    UnsafeUtility.MemCpy((void*)hContext.pEventParams_internal[eventIndex], 
                        &eventParams, 
                        UnsafeUtility.SizeOf(typeof(XeSS.xess_event_params_t)));
                    // When a sampler is set, begin and end samples are recorded around the plugin
                    // event, so the XeSS execution shows up as its own profiler section.
                    if(XeSS.XeSSSampler != null)
                    {
                        commandBuffer.BeginSample(XeSS.XeSSSampler);
                    }
                    commandBuffer.IssuePluginEventAndData(LibXeSSUnityPluginWrapper.RenderingPlugin_GetXeSSExecuteEventFunc(),
                            Drasario.Graphics.NativeGraphicsHelper.UnityPluginEventID_XeSS,
                            hContext.pEventParams_internal[eventIndex]);
                    
                    if(XeSS.XeSSSampler != null)
                    {
                        commandBuffer.EndSample(XeSS.XeSSSampler);
                    }
                    return XeSS.xess_result_t.XESS_RESULT_SUCCESS;
                }
                return XeSS.xess_result_t.XESS_RESULT_ERROR_CSHARP_WRAPPER;
            }
        }

        /// <summary>
        /// Sequential layout keeps the fields in declaration order, which the MemCpy in Execute
        /// relies on: the plugin reads the copied bytes in this order, so adding, removing or
        /// reordering fields changes what the native side sees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct xess_native_execute_params_t
        {
            public IntPtr colorTexture;
            public IntPtr velocityTexture;
            public IntPtr depthTexture;
            public IntPtr exposureScaleTexture;
            public IntPtr responsivePixelMaskTexture;
            public IntPtr outputTexture;
            public float jitterOffsetX;
            public float jitterOffsetY;
            public float exposureScale;
            public UInt32 resetHistory;
            public UInt32 inputWidth;
            public UInt32 inputHeight;
            public XeSS.xess_coord_t inputColorBase;
            public XeSS.xess_coord_t inputMotionVectorBase;
            public XeSS.xess_coord_t inputDepthBase;
            public XeSS.xess_coord_t inputResponsiveMaskBase;
            public XeSS.xess_coord_t reserved0;
            public XeSS.xess_coord_t outputColorBase;
            /// <summary>
            /// Copies every field one to one from the managed execute parameters, reserved0
            /// included.
            /// </summary>
            public xess_native_execute_params_t(XeSS.xess_execute_params_t pExecParams)
            {
                colorTexture = pExecParams.colorTexture;
                velocityTexture = pExecParams.velocityTexture;
                depthTexture = pExecParams.depthTexture;
                exposureScaleTexture = pExecParams.exposureScaleTexture;
                responsivePixelMaskTexture = pExecParams.responsivePixelMaskTexture;
                outputTexture = pExecParams.outputTexture;
                jitterOffsetX = pExecParams.jitterOffsetX;
                jitterOffsetY = pExecParams.jitterOffsetY;
                exposureScale = pExecParams.exposureScale;
                resetHistory = pExecParams.resetHistory;
                inputWidth = pExecParams.inputWidth;
                inputHeight = pExecParams.inputHeight;
                inputColorBase = pExecParams.inputColorBase;
                inputMotionVectorBase = pExecParams.inputMotionVectorBase;
                inputDepthBase = pExecParams.inputDepthBase;
                inputResponsiveMaskBase = pExecParams.inputResponsiveMaskBase;
                reserved0 = pExecParams.reserved0;
                outputColorBase = pExecParams.outputColorBase;
            }
        }

        /// <summary>
        /// Sequential layout matters here both for the MemCpy in Initialize and for PtrToStructure
        /// in GetInitParams; the last five fields are private and have no managed counterpart.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct xess_native_init_params_t
        {
            public XeSS.xess_2d_t outputResolution;
            public XeSS.xess_quality_settings_t qualitySetting;
            public UInt32 initFlags;
            public UInt32 creationNodeMask;
            public UInt32 visibleNodeMask;
            /// <summary>
            /// The heap, offset and pipeline cache fields are never taken from managed input: the
            /// constructor zeroes them and to_xess_init_params_t does not copy them back.
            /// </summary>
            IntPtr tempBufferHeap;
            UInt64 bufferHeapOffset;
            IntPtr tempTextureHeap;
            UInt64 textureHeapOffset;
            IntPtr pipelineCache;
            /// <summary>
            /// Used by Initialize; only the output resolution, quality setting, flags and the two
            /// node masks come from pInitParams.
            /// </summary>
            public xess_native_init_params_t(XeSS.xess_init_params_t pInitParams)
            {
                this.outputResolution = pInitParams.outputResolution;
                this.qualitySetting = pInitParams.qualitySetting;
                this.initFlags = pInitParams.initFlags;
                this.creationNodeMask = pInitParams.creationNodeMask;
                this.visibleNodeMask = pInitParams.visibleNodeMask;
                this.tempBufferHeap = IntPtr.Zero;
                // The chained assignment sets both heap offsets to zero.
                this.bufferHeapOffset = this.textureHeapOffset = 0;
                this.tempTextureHeap = IntPtr.Zero;
                this.pipelineCache = IntPtr.Zero;
            }

            /// <summary>
            /// Writes the five shared fields into an existing struct passed by ref; the other
            /// fields of pInitParams are left as they were, which in GetInitParams means their
            /// defaults.
            /// </summary>
            public void to_xess_init_params_t(ref XeSS.xess_init_params_t pInitParams)
            {
                pInitParams.outputResolution = this.outputResolution;
                pInitParams.qualitySetting = this.qualitySetting;
                pInitParams.initFlags = this.initFlags;
                pInitParams.creationNodeMask = this.creationNodeMask;
                pInitParams.visibleNodeMask = this.visibleNodeMask;
            }
        }
    }
}
