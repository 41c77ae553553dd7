/*
 * Supplies the Image and Material pieces for the generic replacer. The serialized material is the
 * value to apply and the serialized image array is the target set. The getter and setter read or
 * assign an image's material and let null array entries through without throwing.
 */
using Drasario.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    /// <inheritdoc cref="IGenericReplacer{T1, T2}" />
    public class ImageMaterialReplacer : IGenericReplacer<Image, Material>
    {
        [SerializeField]
        private Material _material;

        [SerializeField]
        private Image[] _imagesArray;


        #region IGenericReplacer implementation

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.Replaceable" />
        protected override Material Replaceable => _material;

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.MonoBehaviourArray" />
        protected override Image[] MonoBehaviourArray => _imagesArray;

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.GetCurrentReplaceable" />
        protected override Material GetCurrentReplaceable(Image image)
        {
            // A null slot in _imagesArray yields null instead of throwing.
            if (image == null)
            {
                return null;
            }

            return image.material;
        }

        /// <inheritdoc cref="IGenericReplacer{T1, T2}.TrySetReplaceable" />
        protected override bool TrySetReplaceable(Image image, Material material)
        {
            // Returns false for a null image so the caller can tell the material was not applied
            // to that entry.
            if (image == null)
            {
                return false;
            }

            // Assigns whatever material is given, including null, and then reports success.
            image.material = material;
            return true;
        }

        #endregion
    }
}
