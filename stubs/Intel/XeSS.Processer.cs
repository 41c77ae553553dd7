// Stand-in for the Intel XeSS plug-in (Intel.XeSS.Processer, the per-API processor base, its event parameters, and
// the native wrappers LibXeSSWrapper and LibXeSSUnityPluginWrapper): not the upscaler. No XeSS library is loaded:
// the wrappers make no native call and answer XESS_RESULT_ERROR_UNSUPPORTED_DEVICE, the plug-in events are null,
// and a context holds no native event slots. The plug-in's per-API processor for Vulkan (XeSSVK in the game's tree)
// is built in the game's assembly, so the members it overrides and calls are public here.
using System;
using UnityEngine.Rendering;

namespace Intel
{
    public static partial class XeSS
    {
        /// <summary>The processor of one graphics API; the calls of a context go through it.</summary>
        public abstract class Processer
        {
            public abstract xess_result_t GetIntelXeFXVersion(IntPtr hContext, IntPtr pVersion);
            public abstract xess_result_t GetProperties(IntPtr hContext, IntPtr pOutputResolution, IntPtr pBindingProperties);
            public abstract xess_result_t GetInputResolution(IntPtr hContext, IntPtr pOutputResolution, xess_quality_settings_t qualitySettings, IntPtr pInputResolution);
            public abstract xess_result_t GetOptimalInputResolution(IntPtr hContext, IntPtr pOutputResolution, xess_quality_settings_t qualitySettings, IntPtr pInputResolutionOptimal, IntPtr pInputResolutionMin, IntPtr pInputResolutionMax);
            public abstract xess_result_t GetJitterScale(IntPtr hContext, IntPtr pX, IntPtr pY);
            public abstract xess_result_t GetVelocityScale(IntPtr hContext, IntPtr pX, IntPtr pY);
            public abstract xess_result_t SetJitterScale(IntPtr hContext, float x, float y);
            public abstract xess_result_t SetVelocityScale(IntPtr hContext, float x, float y);
            public abstract xess_result_t SetLoggingCallback(IntPtr hContext, xess_logging_level_t loggingLevel, IntPtr loggingCallback);
            public abstract xess_result_t IsOptimalDriver(IntPtr hContext);
            public abstract xess_result_t GetInitParams(xess_context_handle_t hContext, out xess_init_params_t pInitParams);
            public abstract xess_result_t Initialize(xess_context_handle_t hContext, CommandBuffer commandBuffer, xess_init_params_t pInitParams);
            public abstract xess_result_t Execute(xess_context_handle_t hContext, CommandBuffer commandBuffer, xess_execute_params_t pExecParams);
        }

        /// <summary>What a queued plug-in event reads: the native parameters, the context and the result slot.</summary>
        public struct xess_event_params_t
        {
            public IntPtr pParams;
            public IntPtr hContext;
            public xess_result_t result;
        }

        /// <summary>Profiling sample name of the execute event; null when no sample is recorded.</summary>
        public static string XeSSSampler = null;

        public sealed partial class xess_context_handle_t
        {
            /// <summary>No native context is ever created here.</summary>
            public IntPtr context => handle;

            /// <summary>The event slots: none is allocated, since no native library is loaded.</summary>
            public readonly IntPtr[] pEventParams_internal = new IntPtr[1];
            public readonly IntPtr[] pNativeParams_internal = new IntPtr[1];

            public int AllocEventParam() => 0;
        }
    }

    public static class LibXeSSWrapper
    {
        private const XeSS.xess_result_t Unsupported = XeSS.xess_result_t.XESS_RESULT_ERROR_UNSUPPORTED_DEVICE;

        public static XeSS.xess_result_t xessGetIntelXeFXVersion(IntPtr hContext, IntPtr pVersion) => Unsupported;
        public static XeSS.xess_result_t xessGetProperties(IntPtr hContext, IntPtr pOutputResolution, IntPtr pBindingProperties) => Unsupported;
        public static XeSS.xess_result_t xessGetInputResolution(IntPtr hContext, IntPtr pOutputResolution, XeSS.xess_quality_settings_t qualitySettings, IntPtr pInputResolution) => Unsupported;
        public static XeSS.xess_result_t xessGetOptimalInputResolution(IntPtr hContext, IntPtr pOutputResolution, XeSS.xess_quality_settings_t qualitySettings, IntPtr pInputResolutionOptimal, IntPtr pInputResolutionMin, IntPtr pInputResolutionMax) => Unsupported;
        public static XeSS.xess_result_t xessGetJitterScale(IntPtr hContext, IntPtr pX, IntPtr pY) => Unsupported;
        public static XeSS.xess_result_t xessGetVelocityScale(IntPtr hContext, IntPtr pX, IntPtr pY) => Unsupported;
        public static XeSS.xess_result_t xessSetJitterScale(IntPtr hContext, float x, float y) => Unsupported;
        public static XeSS.xess_result_t xessSetVelocityScale(IntPtr hContext, float x, float y) => Unsupported;
        public static XeSS.xess_result_t xessSetLoggingCallback(IntPtr hContext, XeSS.xess_logging_level_t loggingLevel, IntPtr loggingCallback) => Unsupported;
        public static XeSS.xess_result_t xessIsOptimalDriver(IntPtr hContext) => Unsupported;
    }

    public static class LibXeSSUnityPluginWrapper
    {
        public static XeSS.xess_result_t RenderingPlugin_xessGetInitParams(IntPtr hContext, IntPtr pInitParams) => XeSS.xess_result_t.XESS_RESULT_ERROR_UNSUPPORTED_DEVICE;
        public static IntPtr RenderingPlugin_GetXeSSInitializeEvent() => IntPtr.Zero;
        public static IntPtr RenderingPlugin_GetXeSSExecuteEventFunc() => IntPtr.Zero;
    }
}
