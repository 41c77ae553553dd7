/*
 * Groups GPU models under a brand key and resolves a hardware string to a tag in two steps. First
 * the brand key must appear in the string, then the brand's models are tried.
 * GPUQualityDeviceMappings calls TryGetAppropriateTag on each brand in turn.
 */
using System;
using System.Collections.Generic;
using Drasario.Common.Quality;
using Drasario.Common.Quality.Debug;
using UnityEngine;

namespace Drasario.Graphics.Quality.GPU
{
    [Serializable]
    public class GPUBrand
    {
        [SerializeField]
        [Tooltip("Name of the brand, this is solely for editing and logging")]
        private string _name = "";
        
        [SerializeField]
        [Tooltip("Key that we can find on the System specs to identify this brand")]
        private string _identifier = "";

        [SerializeField]
        [Tooltip("List of models for that brand")]
        private List<GPUModel> _gpuModels = new List<GPUModel>();

        public GPUBrand(string name,string identifier)
        {
            _name = name;
            _identifier = identifier;
        }
        
        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// Returns true only when both the brand and one of its models match; in every other case
        /// the out tag is null.
        /// </summary>
        public bool TryGetAppropriateTag(string graphicsDeviceHardware, out ContextualTag appropriateTag)
        {
            if (CanHandleBrand(graphicsDeviceHardware))
            {
                // Try to find model that can handle this device. If we found it, return it.
                for (int gpuModelIndex = _gpuModels.Count - 1; gpuModelIndex >= 0; --gpuModelIndex)
                {
                    // The loop runs from the last model backwards, so when two models match, the
                    // one lower in the list wins.
                    GPUModel gpuModel = _gpuModels[gpuModelIndex];
                    if (gpuModel.Matches(graphicsDeviceHardware))
                    {
                        QualityManagerLogger.Log($"Device found : {graphicsDeviceHardware} -> {gpuModel}", LogType.Log, null);
                        appropriateTag = gpuModel.TagWhenIdentified;
                        return true;
                    }
                }
            }

            appropriateTag = null;
            return false;
        }

        /// <summary>
        /// Ordinal, case-insensitive search: identifier "Mali" accepts "ARM Mali-G78 OpenGL ES
        /// 3.2", and an empty identifier accepts any string.
        /// </summary>
        private bool CanHandleBrand(string graphicsDeviceHardware) => graphicsDeviceHardware.IndexOf(_identifier, StringComparison.OrdinalIgnoreCase) != -1;
    }
}
