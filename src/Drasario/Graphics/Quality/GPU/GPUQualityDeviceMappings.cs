/*
 * A per-platform asset holding an ordered list of GPU brands. GetAppropriateTag asks each brand in
 * list order and returns the first tag found; if none is found, it logs a warning and returns
 * null.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Common.Quality.Debug;
using UnityEngine;

namespace Drasario.Graphics.Quality.GPU
{
    [UseVisualElements]
    public class GPUQualityDeviceMappings : ScriptableObject
    {
        [SerializeField]
        private List<GPUBrand> _gpuBrands = new List<GPUBrand>();

        /// <summary>
        /// Unity calls Reset when the asset is created or reset in the Inspector. The five default
        /// brands have no models, so nothing matches until models are added.
        /// </summary>
        public void Reset()
        {
            _gpuBrands = new List<GPUBrand>
            {
                new GPUBrand("Nvidia","NVIDIA"),
                new GPUBrand("Adreno","Adreno"),
                new GPUBrand("ARM","Mali"),
                new GPUBrand("ImgTec","PowerVR"),
                new GPUBrand("Vivante","Vivante"),
            };
        }

        public ContextualTag GetAppropriateTag(string graphicsDeviceHardware)
        {
            // Brand order matters: a string containing two brand keys resolves through the earlier
            // brand only if one of its models also matches; otherwise later brands are tried.
            for (int gpuBrandIndex = 0; gpuBrandIndex < _gpuBrands.Count; gpuBrandIndex++)
            {
                if (_gpuBrands[gpuBrandIndex].TryGetAppropriateTag(graphicsDeviceHardware, out ContextualTag appropriateTag))
                {
                    return appropriateTag;
                }
            }
            QualityManagerLogger.Log($"Cannot find device : {graphicsDeviceHardware}. No tag will be toggled.", LogType.Warning, this);
            return null;
        }
    }
}
