/*
 * Supplies the Image and Sprite pieces for the generic replacer. The serialized sprite is the
 * value to apply and the serialized image array is the target set. The getter and setter read or
 * assign an image's sprite and let null array entries through.
 */
using Drasario.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    /// <inheritdoc cref="IGenericReplacer{T1, T2}" />
    public class ImageSpriteReplacer : IGenericReplacer<Image, Sprite>
    {
        [SerializeField]
        private Sprite _sprite;

        [SerializeField]
        private Image[] _imagesArray;


        #region IGenericReplacer implementation

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.Replaceable" />
        protected override Sprite Replaceable => _sprite;

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.MonoBehaviourArray" />
        protected override Image[] MonoBehaviourArray => _imagesArray;

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.GetCurrentReplaceable" />
        protected override Sprite GetCurrentReplaceable(Image image)
        {
            // A null slot in _imagesArray yields null instead of throwing.
            if (image == null)
            {
                return null;
            }

            return image.sprite;
        }

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.TrySetReplaceable" />
        protected override bool TrySetReplaceable(Image image, Sprite sprite)
        {
            // Returns false for a null image so the caller knows that entry was not changed.
            if (image == null)
            {
                return false;
            }

            // Assigns the sprite even when it is null, then reports success.
            image.sprite = sprite;
            return true;
        }

        #endregion
    }
}
