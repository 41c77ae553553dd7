/*
 * Keeps a cached LOD quality profile and, on each execution, copies its values into Unity's
 * QualitySettings and DrasarioGraphicsQualitySettings. The profile is fetched at creation and
 * fetched again whenever GraphicsQuality raises its quality-changed event. Destruction
 * unsubscribes and drops the profile. It has no inputs or outputs and acts only through these
 * global settings.
 */
using Drasario.Graphics.Quality;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class LODBiasModule : IGraphicsModule
    {
        private const string Identifier = "Context/LOD Bias";

        public LODBiasModule()
            : base(0, 0)
        {
        }

        /// <summary>
        /// Null before CreateInternal and after DestroyInternal; ExecuteInternal writes nothing
        /// while it is null.
        /// </summary>
        LODBiasQuality _quality;

        #region IGraphicsModule

        override public bool IsCreated()
        {
            return true;
        }
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Subscribing and then loading at once gives the current profile without waiting for a
            // change.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();
            return true;
        }
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribing first stops the event from refilling the profile after destruction.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
        }

        private void OnQualityChanged()
        {
            _quality = GetQuality<LODBiasQuality>(true);
        }

        override protected bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // When the profile is null, the settings keep their previous values and execution
            // still reports success.
            if (_quality != null)
            {
                // Applied on every execution, so changes made elsewhere to these globals are
                // overwritten on the next run.
                UnityEngine.QualitySettings.lodBias = _quality.unityLODBias;
                UnityEngine.QualitySettings.maximumLODLevel = _quality.unityMaximumLODLevel;
                DrasarioGraphicsQualitySettings.lodBias = _quality.drasarioLODBias;
                DrasarioGraphicsQualitySettings.maximumLODLevel = _quality.drasarioMaximumLODLevel;
                DrasarioGraphicsQualitySettings.shadowLODBias = _quality.drasarioShadowLODBias;
                DrasarioGraphicsQualitySettings.shadowMaximumLODLevel = _quality.drasarioShadowMaximumLODLevel;
            }
            return true;
        }
        override protected void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
        }
        override protected void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
        #endregion
    }
}
