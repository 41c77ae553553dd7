/*
 * Declares P/Invoke bindings to native XeSS functions. LibXeSSD3D11Wrapper targets libxess_dx11
 * for version, property, resolution, jitter and velocity queries and setters, context teardown and
 * logging, while LibXeSSDebugWrapper targets libxess for network model selection and dumps. Every
 * call returns XeSS.xess_result_t, and pointers are passed as nint, so callers must supply, and
 * keep alive, the memory each address refers to.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Intel
{
   internal static class LibXeSSD3D11Wrapper
   {
      /// <summary>
      /// The native library loads on the first call, not when the class loads; if it is missing,
      /// that call throws DllNotFoundException.
      /// </summary>
      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessGetVersion(nint pVersion);

      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessGetIntelXeFXVersion(nint hContext, nint pVersion);

      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessGetProperties(nint hContext, nint pOutputResolution, nint pBindingProperties);

      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessGetInputResolution(nint hContext, nint pOutputResolution, XeSS.xess_quality_settings_t qualitySettings, nint pInputResolution);

      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessGetOptimalInputResolution(nint hContext, nint pOutputResolution, XeSS.xess_quality_settings_t qualitySettings, nint pInputResolutionOptimal, nint pInputResolutionMin, nint pInputResolutionMax);

      /// <summary>
      /// pX and pY are addresses that receive the scales, unlike xessSetJitterScale, which takes
      /// its floats by value.
      /// </summary>
      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessGetJitterScale(nint hContext, nint pX, nint pY);

      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessGetVelocityScale(nint hContext, nint pX, nint pY);

      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessDestroyContext(nint hContext);

      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessSetJitterScale(nint hContext, float x, float y);

      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessSetVelocityScale(nint hContext, float x, float y);

      /// <summary>
      /// A delegate passed as loggingCallback must stay referenced for as long as native code can
      /// call it, or the garbage collector may reclaim it.
      /// </summary>
      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessSetLoggingCallback(nint hContext, XeSS.xess_logging_level_t loggingLevel, nint loggingCallback);

      [DllImport("libxess_dx11")]
      public static extern XeSS.xess_result_t xessIsOptimalDriver(nint hContext);
   }

   internal static class LibXeSSDebugWrapper
   {
      [DllImport("libxess")]
      public static extern XeSS.xess_result_t xessSelectNetworkModel(nint hContext, XeSSDebug.xess_network_model_t network);

      [DllImport("libxess")]
      public static extern XeSS.xess_result_t xessStartDump(nint hContext, nint dump_parameters);
   }
}
