/*
 * Global settings asset for the Drasario pipeline. It serializes the list of graphics settings
 * entries, exposes that list to the base RenderPipelineGlobalSettings, and owns the adaptive probe
 * volume scene data.
 */
using UnityEngine.Categorization;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Contains the settings for the render pipeline.
    /// </summary>
    [SupportedOnRenderPipeline(typeof(DrasarioRenderPipelineAsset))]
    [System.ComponentModel.DisplayName("Drasario Render Pipeline")]
    [UnityEngine.CreateAssetMenu(fileName = "DrasarioRenderPipelineSettings", menuName = "Drasario/Graphics/SRP/DrasarioRenderPipelineSettings", order = 0)]
    public class DrasarioRenderPipelineSettingsContainer : RenderPipelineGlobalSettings<DrasarioRenderPipelineSettingsContainer, DrasarioRenderPipeline>
    {
        [UnityEngine.SerializeField]
        RenderPipelineGraphicsSettingsContainer m_Settings = new RenderPipelineGraphicsSettingsContainer();

        /// <summary>
        /// Hands the serialized list to the base class, which manages the entries.
        /// </summary>
        protected override System.Collections.Generic.List<IRenderPipelineGraphicsSettings> settingsList => m_Settings.settingsList;

        public bool HasSettings(System.Type type)
        {
            // Returns false when the container or its list is missing. Null entries are skipped,
            // and only an exact type match counts, so an instance of a subclass of the requested
            // type is not found.
            if (m_Settings == null || settingsList == null)
                return false;

            var length = settingsList.Count;
            for (var i = 0; i < length; i++)
            {
                if (settingsList[i] != null && settingsList[i].GetType() == type)
                    return true;
            }
            return false;
        }

        [UnityEngine.SerializeField]
        ProbeVolumeSceneData apvScenesData;

        /// <summary>
        /// Get or create the AdaptiveProbeVolume Scene Data
        /// </summary>
        public ProbeVolumeSceneData GetOrCreateAPVSceneData()
        {
            // Created on the first request. The parent is reassigned on every call, including for
            // an instance loaded from the serialized field.
            if (apvScenesData == null)
                apvScenesData = new ProbeVolumeSceneData(this);
            apvScenesData.SetParentObject(this);
            return apvScenesData;
        }
    }
}
