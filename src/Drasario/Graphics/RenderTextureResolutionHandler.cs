/*
 * Works out the pixel size of a camera's render targets. GetPostAAResolution starts from the first
 * XR viewport or the camera's pixel size, clamps it through the resolution scaling quality using
 * the camera rect height, multiplies by cameraSizeScale, then floors and keeps at least 1.
 * GetResolution uses that or a custom size and, with dynamic scale, swaps in the anti-aliasing
 * quality's pre-AA size; GetMinimumDRSScale probes that quality at 1920x1080.
 */
using Drasario.Common;
using Drasario.Graphics.AntiAliasing;
using Drasario.Graphics.Quality;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{

public static class RenderTextureResolutionHandler
{
    public static void GetPostAAResolution(ResolutionScalingQuality resolutionScaling, XRPass xrPass, Camera camera, float cameraSizeScale, out bool xrPassEnabled, out int width, out int height)
    {
        xrPassEnabled = xrPass != null && xrPass.enabled;

        Vector2 resolution = xrPassEnabled ? xrPass.GetViewport(0).size : new Vector2(camera.pixelWidth, camera.pixelHeight);
        resolution = resolutionScaling.GetClampedResolution(resolution, camera.rect.height);
        resolution *= cameraSizeScale;

        // Note that the postAAResolution must be floored, as in some cases it can be 0 depending on the DRS settings.
        width = Mathf.FloorToInt(resolution.x);
        height = Mathf.FloorToInt(resolution.y);
        // A 1920-pixel width scaled by 0.0004 is 0.768, floored to 0 and raised here to 1.
        width = Mathf.Max(width, 1);
        height = Mathf.Max(height, 1);
    }

    public static void GetResolution(AntiAliasingQuality antialiasingQuality,
                                     ResolutionScalingQuality resolutionScaling,
                                     bool useDynamicScale,
                                     XRPass xrPass,
                                     bool useCameraSize,
                                     float cameraSizeScale,
                                     Camera camera,
                                     int customWidth,
                                     int customHeight,
                                     out int width,
                                     out int height,
                                     out bool xrPassEnabled)
    {
        if (useCameraSize)
        {
            GetPostAAResolution(resolutionScaling, xrPass, camera, cameraSizeScale, out xrPassEnabled, out width, out height);
        }
        else
        {
            // A custom size never reports XR as enabled, whatever xrPass holds.
            xrPassEnabled = false;
            width = Mathf.Max(customWidth, 1);
            height = Mathf.Max(customHeight, 1);
        }
        if (useDynamicScale)
        {
            // The size from either branch is treated as the output resolution and replaced by the
            // pre-AA one; the other outputs are discarded.
            antialiasingQuality.GetPreAAResolutions(width, height, out var _, out var preAAResolution, out var supportsDynamicResolution);
            width = preAAResolution.x;
            height = preAAResolution.y;
        }
    }

    public static float GetMinimumDRSScale(DynamicResolutionScalerQuality drsQuality, AntiAliasingQuality antialiasingQuality)
    {
        antialiasingQuality.GetPreAAResolutions(1920, 1080, out var outputResolution, out var preAAResolution, out var supportsDynamicResolution);
        // Without dynamic resolution support the result is output width over pre-AA width at the
        // probe size, giving 1 when both are 1920; heights play no part.
        if (supportsDynamicResolution)
            return drsQuality.MinimumResolutionPercentage;
        return ((float)outputResolution.x / (float)preAAResolution.x);
    }
}

}
