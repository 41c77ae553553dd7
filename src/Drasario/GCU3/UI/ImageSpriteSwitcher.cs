/*
 * Shows one of two serialized sprites on an Image, chosen by the flag passed to Switch, after the
 * base ISwitcher has handled the same call.
 */
using Drasario.Core;
using Drasario.Core.UI;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    [Obsolete("Use ImageSpriteReplacer instead in Engine")]
    public sealed class ImageSpriteSwitcher : ISwitcher
    {
        [SerializeField] private Image _image;
        [SerializeField] private Sprite _onSprite;
        [SerializeField] private Sprite _offSprite;

        public override void Switch(bool isOn)
        {
            base.Switch(isOn);

            if(isOn)
            {
                _image.sprite = _onSprite;
            }
            else
            {
                _image.sprite = _offSprite;
            }
        }
    }
}
