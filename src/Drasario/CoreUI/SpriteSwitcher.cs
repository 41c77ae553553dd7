/*
 * On each Switch call, after the base switcher has run, assigns the on or the off sprite to every
 * Image in the serialized array.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class SpriteSwitcher : Core.ISwitcher
    {
        [SerializeField]
        private Sprite _spriteOn = null;

        [SerializeField]
        private Sprite _spriteOff = null;

        [SerializeField]
        private Image[] _images = null;

        public override void Switch(bool isOn)
        {
            base.Switch(isOn);

            int imageCount = _images.Length;
            for(int i = 0; i < imageCount; i++)
            {
                SetSprite(_images[i], isOn);
            }
        }

        /// <summary>
        /// A null entry is logged with this object's name and skipped, so one bad slot does not
        /// stop the other images from updating.
        /// </summary>
        private void SetSprite(Image image, bool isOn)
        {
            if (image == null)
            {
                Common.Logger.LogError(GetType().ToString(), "Image null in " + this.name);
                return;
            }

            if (isOn)
            {
                image.sprite = _spriteOn;
            }
            else
            {
                image.sprite = _spriteOff;
            }
        }
    }
}
