/*
 * Paints every assigned UI Image with the color chosen through the color multi-switcher base.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.UI;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI
{
    public class ImageColorMultiSwitcher : IColorMultiSwitcher
    {
        [SerializeField]
        private Image[] _images;

        protected override void SetColor( Color color )
        {
            int imageLength = _images.Length;

            for ( int i = 0; i < imageLength; ++i )
            {
                Image currentImage = _images[i];

                // A missing entry is logged with this object's name and skipped, so the remaining
                // images still get the color.
                if ( currentImage != null )
                {
                    currentImage.color = color;
                }
                else
                {
                    Logger.LogError( GetType().ToString(), "Image null in " + name );
                }
            }
        }
    }
}
