/*
 * Applies the on or off color from the color switcher base to each UI Image in the serialized
 * array.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.UI;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI
{
    public class ImageColorSwitcher : IColorSwitcher
    {
        [SerializeField]
        private Image[] _images;

        protected override void SetColor( Color color )
        {
            int imageLength = _images.Length;

            for ( int i = 0; i < imageLength; ++i )
            {
                Image currentImage = _images[i];

                // An empty slot is reported through the logger, naming this GameObject, and the
                // loop continues with the next image instead of stopping.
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
