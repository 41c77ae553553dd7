/*
 * Converts between pixels, inches and centimetres using the screen DPI, with a fallback of 90 when
 * Unity reports a DPI of 0. It also tests whether a screen-space point lies within the screen
 * bounds.
 */
using Drasario.Core;
using UnityEngine;

namespace Drasario.Core.Platforms
{
    public static class ScreenUtils
    {
        public static readonly float INCHES_TO_CM = 2.54f;
        public static readonly float CM_TO_INCHES = 1.0f / 2.54f;

        private static readonly float DEFAULT_DPI = 90.0f;
        public static float DPI => Screen.dpi == 0.0f ? DEFAULT_DPI : Screen.dpi;

        /// <summary>
        /// These two factors are computed once, when the class is first initialized. InchesToPixels
        /// and CmsToPixels instead read DPI on every call. At DPI 90, 90 pixels convert to 1 inch,
        /// or 2.54 cm.
        /// </summary>
        public static readonly float PIXELS_TO_INCHES = 1.0f / DPI;
        public static readonly float PIXELS_TO_CM = PIXELS_TO_INCHES * INCHES_TO_CM;

        #region Conversions function
        public static float PixelsToInches(float pixels)
        {
            return pixels * PIXELS_TO_INCHES;
        }

        public static Vector2 PixelsToInches(Vector2 pixels)
        {
            return pixels * PIXELS_TO_INCHES;
        }

        public static float PixelsToCms(float pixels)
        {
            return pixels * PIXELS_TO_CM;
        }

        public static Vector2 PixelsToCms(Vector2 pixels)
        {
            return pixels * PIXELS_TO_CM;
        }

        public static float InchesToPixels(float inches)
        {
            return inches * DPI;
        }

        public static Vector2 InchesToPixels(Vector2 inches)
        {
            return inches * DPI;
        }

        public static float CmsToPixels(float cms)
        {
            // Centimetres convert to inches first, then to pixels. At 90 DPI, 2.54 cm gives 1
            // inch, which is 90 pixels.
            return cms * CM_TO_INCHES * DPI;
        }

        public static Vector2 CmsToPixels(Vector2 cms)
        {
            return cms * CM_TO_INCHES * DPI;
        }
        #endregion

        /// <summary>
        /// Bounds are inclusive on every edge, so an x equal to Screen.width counts as on screen.
        /// The z component is ignored.
        /// </summary>
        public static bool IsOnScreen(Vector3 position)
        {
            return position.x >= 0.0f && position.x <= Screen.width
                                      && position.y >= 0.0f && position.y <= Screen.height;
        }
    }
}
