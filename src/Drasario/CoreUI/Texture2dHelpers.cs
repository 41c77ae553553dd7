/*
 * Turns textures into sprites. One overload first fits a texture to an Image's rect size by
 * center-cropping or adding transparent padding, without scaling.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public static class Texture2dHelpers
    {
        public static Sprite Texture2dToSprite(Texture2D texture, Image portrait)
        {
            // The Image's rect size, truncated to whole pixels, sets the output texture size; the
            // sprite uses the Image's normalized pivot.
            int width = (int)portrait.rectTransform.rect.width;
            int height = (int)portrait.rectTransform.rect.height;
            return Sprite.Create(ResizeTexture2d(texture, width, height), new Rect(0, 0, width, height), portrait.rectTransform.pivot);
        }

        /// <summary>
        /// No scaling: each dimension larger than the target is cropped around its center, and each
        /// smaller one is centered with transparent borders. For 300×100 into 200×200, columns
        /// 50–249 are kept and the 100 rows land at y 50–149, with clear rows above and below.
        /// </summary>
        public static Texture2D ResizeTexture2d(Texture2D texture, int portraitWidth, int portraitHeight)
        {
            if (texture == null)
            {
                return default;
            }
            var textureWidth = texture.width;
            var textureHeight = texture.height;
            int newTextureStartX = 0;
            int newTextureStartY = 0;
            if (textureWidth > portraitWidth)
            {
                newTextureStartX = (textureWidth - portraitWidth) / 2;
                textureWidth = portraitWidth;
            }

            if (textureHeight > portraitHeight)
            {
                newTextureStartY = (textureHeight - portraitHeight) / 2;
                textureHeight = portraitHeight;
            }

            // GetPixels returns the block row by row from the bottom, each row textureWidth long,
            // which the index in the copy loop relies on.
            Color[] pix = texture.GetPixels(newTextureStartX, newTextureStartY, textureWidth, textureHeight);
            // From here the start values are reused as the kept block's offset inside the result.
            if (textureWidth < portraitWidth)
            {
                newTextureStartX = (portraitWidth - textureWidth) / 2;
            }
            else
            {
                newTextureStartX = 0;
            }

            if (textureHeight < portraitHeight)
            {
                newTextureStartY = (portraitHeight - textureHeight) / 2;
            }
            else
            {
                newTextureStartY = 0;
            }

            // An ARGB32 texture without mipmaps; pixels are set one at a time and uploaded once by
            // Apply.
            Texture2D result = new Texture2D(portraitWidth, portraitHeight, TextureFormat.ARGB32, false);

            for (int y = 0; y < portraitHeight; y++)
            {
                for (int x = 0; x < portraitWidth; x++)
                {
                    if (x >= newTextureStartX && x < textureWidth + newTextureStartX && y >= newTextureStartY && y < textureHeight + newTextureStartY)
                    {
                        result.SetPixel(x, y, pix[(y - newTextureStartY) * textureWidth + (x - newTextureStartX)]);
                    }
                    else
                    {
                        result.SetPixel(x, y, new Color(0.0f, 0.0f, 0.0f, 0.0f));
                    }
                }
            }

            result.Apply();
            return result;
        }

        public static Sprite Texture2dToSprite(Texture2D texture)
        {
            // Covers the whole texture with a centered pivot at 100 pixels per unit; a null
            // texture fails when its width is read.
            return Sprite.Create(texture, new Rect(0.0f, 0.0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100.0f);
        }

        private static void SaveTexture(Texture2D image)
        {
            byte[] bytes = image.EncodeToPNG();
            FileUtils.SaveBytesToDisk(FileSystemSingleton.GetPersistentDataFilePath("Snapshots", Time.time.ToString() + UnityEngine.Random.Range(0, 651568166).ToString() + ".png"), bytes);
        }

    }

}
