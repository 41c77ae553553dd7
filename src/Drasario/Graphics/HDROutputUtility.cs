using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics 
{
    /// <summary>
    /// Static state for HDR output; Initialize should run before the brightness fields are read,
    /// since they start at -1.
    /// </summary>
    public static class HDROutputUtility
    {
        public static int DisplayMaxFullScreenBrightness = -1;
        public static int DisplayMaxBrightness = -1;
        /// <summary>
        /// Paper white level in nits, 266 until overwritten.
        /// </summary>
        public static float PaperWhiteValue = 266f;
        public static void Initialize()
        {
            // Automatic HDR tonemapping is switched off only when HDR output exists; otherwise the
            // settings are left untouched.
            if (IsHDROutputAvailable)
            {
                HDROutputSettings.main.automaticHDRTonemapping = false;
            }
            // Copies the reported values once; later display changes are not picked up unless
            // Initialize runs again.
            DisplayMaxFullScreenBrightness = DisplayReportedMaxFullScreenBrightness;
            DisplayMaxBrightness = DisplayReportedMaxBrightness;
        }

        /// <summary>
        /// Note: The display must be enabled with SetDisplayHDROutput in order to use it.
        /// </summary>
        public static bool IsHDROutputAvailable => HDROutputSettings.main.available;

        /// <summary>
        /// Check if the display needs scene referred tone mapping done within the scene or after rendering
        /// </summary>
        public static bool IsHDROutputAvailableAndEnabled => IsHDROutputAvailable && HDROutputSettings.main.active;

        /// <summary>
        /// How bright is the display at maximum (full screen), in nits.
        /// </summary>
        public static int DisplayReportedMaxFullScreenBrightness => IsHDROutputAvailable ? HDROutputSettings.main.maxFullFrameToneMapLuminance : 100;

        /// <summary>
        /// How bright is the display at maximum (window), in nits.
        /// </summary>
        public static int DisplayReportedMaxBrightness => IsHDROutputAvailable ? HDROutputSettings.main.maxToneMapLuminance : 100;

        /// <summary>
        /// The color gamut of the HDR display
        /// </summary>
        public static ColorGamut DisplayColorGamut => IsHDROutputAvailableAndEnabled ? HDROutputSettings.main.displayColorGamut : ColorGamut.sRGB;

        /// <summary>
        /// The RenderTextureFormat of the HDR display
        /// </summary>
        public static RenderTextureFormat DisplayBackbufferFormat => IsHDROutputAvailableAndEnabled ? HDROutputSettings.main.format : RenderTextureFormat.ARGB32;

        /// <summary>
        /// The GraphicsFormat if the HDR display
        /// </summary>
        public static GraphicsFormat DisplayBackbufferGraphicsFormat => IsHDROutputAvailableAndEnabled ? HDROutputSettings.main.graphicsFormat : GraphicsFormat.R8G8B8A8_UNorm;

        /// <summary>
        /// Try to turn on (or off) HDR output on the first available display.
        /// </summary>
        public static void SetDisplayHDROutput(bool enabled)
        {
            // Requests are dropped silently when there is no HDR display or it cannot be switched
            // while running.
            if (!IsHDROutputAvailable)
                return;
            if (!SystemInfo.hdrDisplaySupportFlags.HasFlag(HDRDisplaySupportFlags.RuntimeSwitchable))
                return;

            if (enabled)
                HDROutputSettings.main.RequestHDRModeChange(true);
            else
                HDROutputSettings.main.RequestHDRModeChange(false);
        }

        /// <summary>
        /// Check if Camera should be rendered in HDR or SDR while HDR output is enabled
        /// </summary>
        public static bool IsCameraHDR(Camera camera)
        {
            // Only game and VR cameras drawing straight to the back buffer render in HDR; any
            // camera with a target texture stays SDR.
            if (!IsHDROutputAvailableAndEnabled)
                return false;
            if (camera.targetTexture != null)
                return false;
            if (camera.cameraType != CameraType.Game && camera.cameraType != CameraType.VR)
                return false;

            return true;
        }
    }
}
