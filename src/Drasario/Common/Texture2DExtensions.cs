/*
 * Extension methods that resize a texture and paint it either one flat color or a fill color
 * inside a one-pixel border, then upload the pixels with Apply.
 */
using UnityEngine;

namespace Drasario.Common
{
    public static class Texture2DExtensions
    {
        public static void FillWithColor(this Texture2D texture2D, Color color)
        {
            // Reinitialize replaces the size and contents, so the 4-entry array matches the 2×2
            // pixel count that SetPixels expects.
            texture2D.Reinitialize(2, 2);

            Color[] pixels = new Color[4];
            for (int i = 0; i < pixels.Length; ++i)
            {
                pixels[i] = color;
            }

            texture2D.SetPixels(pixels);
            texture2D.Apply();
        }

        public static void FillWithColor(this Texture2D texture2D, Color fillColor, Color borderColor)
        {
            texture2D.Reinitialize(6, 6);

            Color[] pixels = new Color[36];

            for(int i = 0; i < pixels.Length; ++i)
            {
                // Pixels run row by row in groups of six. Example: i = 7 is row 1, column 1, an
                // interior fill pixel; the border ring leaves a 4×4 fill area.
                int row = i / 6;
                int col = i % 6;

                // If the pixel is in the border, set it to the border color
                if (row == 0 || row == 5 || col == 0 || col == 5)
                {
                    pixels[i] = borderColor;
                }
                else // Otherwise, set it to the fill color
                {
                    pixels[i] = fillColor;
                }
            }

            texture2D.SetPixels(pixels);
            texture2D.Apply();
        }
    }
}
