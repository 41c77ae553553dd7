using System;
using Drasario.Common;
using Drasario.Common.Quality;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Quality
{
    /// <summary>
    /// Static entry point for quality lookup. It depends on a render pipeline asset being assigned
    /// through Initialize.
    /// </summary>
    public static class GraphicsQuality
    {
        /// <summary>
        /// Checking RenderPipelineAsset is enough because you can't have a rp without a rp asset.
        /// </summary>
        public static bool IsInitialized => renderPipelineAsset != null;
        
        public delegate void QualityChangedEventHandler();
        public static QualityChangedEventHandler qualityChangedEventHandlers;

        public static QualityChangedEventHandler qualityInitializedEventHandlers;
        
        public static DrasarioRenderPipelineAsset renderPipelineAsset;

        /// <summary>
        /// Index of the quality in the qualities list of the GraphicsQualitySettings' scriptable object.
        /// </summary>
        private static int _currentEditorQualityIndex;

        // :: Functions
        public static void Initialize(DrasarioRenderPipelineAsset assetSource)
        {
            // The asset is stored before listeners are invoked, so handlers see IsInitialized as
            // true.
            renderPipelineAsset = assetSource;

            if(qualityInitializedEventHandlers != null)
            {
                qualityInitializedEventHandlers.Invoke();
            }
        }

        public static void Dispose()
        {
            // After Dispose, non-playing lookups log an error and return null until Initialize is
            // called again.
            renderPipelineAsset = null;
        }

        /// <summary>
        /// Tell that the Quality has changed.
        /// Calls <see cref="DrasarioRenderPipeline.OnQualityChanged"/>.
        /// </summary>
        public static void OnQualityChanged()
        {
            // Call the Render Pipeline's Quality has changed
            if (UnityEngine.Rendering.RenderPipelineManager.currentPipeline is DrasarioRenderPipeline renderPipeline)
            {
                // The pipeline is notified before the other subscribers, so its state is already
                // updated when they run.
                renderPipeline.OnQualityChanged();
            }

            qualityChangedEventHandlers?.Invoke();
        }

        /// <summary>
        /// Return a quality of the required type if it exists.
        /// If the QualityManager is in use, this method forwards the query to <see cref="QualityManager.GetQuality{t_quality}"/>.
        /// </summary>
        /// <typeparam name="t_quality">Required type for the Quality</typeparam>
        /// <param name="errorAboutInitialization">
        /// If we are trying to get Quality references while the graphics quality is not initialized, this boolean enables debug an error in the console.
        /// </param>
        /// <returns></returns>
        public static t_quality GetQuality<t_quality>(UserQualityTags userQualityTags = null, bool errorAboutInitialization = true) where t_quality : class, IQuality
        {
            // In play mode with a QualityManager, the lookup is delegated and never reads the
            // asset. It does not check initialization in that case.
            if (UnityEngine.Application.isPlaying && QualityManager.HasInstance)
            {
                return QualityManager.GetQuality<t_quality>(userQualityTags);
            }

            if (renderPipelineAsset == null)
            {
                if (errorAboutInitialization)
                {
                    Logger.LogError("GraphicsQuality", "GraphicsQuality is not initialized");
                }

                return default;
            }

            // Outside the manager, lookups always use the quality list at
            // _currentEditorQualityIndex. That index is 0 unless it is set elsewhere.
            t_quality quality = renderPipelineAsset.qualitySettings.GetQuality<t_quality>(_currentEditorQualityIndex, userQualityTags);
            
            if (quality == null)
            {
                Logger.LogError("GraphicsQuality", "No '" + typeof(t_quality).Name + "' found in GraphicsQualitySettings");
            }

            return quality;
        }
    }
}
