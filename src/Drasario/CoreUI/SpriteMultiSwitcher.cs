/*
 * Feeds the multi-switcher base a serialized array of sprites as its selectable elements and shows
 * the chosen element by assigning its sprite to every listed Image. The base reaches the array
 * only through ElementsCount and GetElementAtIndex.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class SpriteMultiSwitcher : Core.IMultiSwitcher<Sprite>
    {
        [SerializeField]
        private SpriteElement[] _spritesToSwitch = new SpriteElement[0];

        [SerializeField]
        private Image[] _images = null;

        protected override int ElementsCount()
        {
            return _spritesToSwitch.Length;
        }

        /// <summary>
        /// The index must lie in 0 to ElementsCount() - 1; any other value throws
        /// IndexOutOfRangeException from the array access.
        /// </summary>
        protected override Core.ISwitchableElement<Sprite> GetElementAtIndex(int index)
        {
            return _spritesToSwitch[index];
        }

        protected override void SwitchToElement(Core.ISwitchableElement<Sprite> switchableElement)
        {
            // A null element leaves every image unchanged, while a non-null element with no sprite
            // assigned writes null into each image.
            if(switchableElement != null)
            {
                int count = _images.Length;
                for(int i = 0; i < count; i++)
                {
                    Image image = _images[i];
                    if (image != null)
                    {
                        image.sprite = switchableElement.Element;
                    }
                    else
                    {
                        // A null entry is logged with this object's name and skipped, and the
                        // remaining images are still updated.
                        Common.Logger.LogError(GetType().ToString(), "Image null in " + name);
                    }
                }
            }
        }

        /// <summary>
        /// Serializable so entries can be edited as array items in the inspector; Element returns
        /// whatever sprite is assigned there.
        /// </summary>
        [System.Serializable]
        protected class SpriteElement : Core.ISwitchableElement<Sprite>
        {
            [SerializeField]
            private Sprite _sprite = null;
            public override Sprite Element { get { return _sprite; } }
        }
    }
}
