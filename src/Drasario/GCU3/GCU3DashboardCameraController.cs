/*
 * While enabled, the attached camera renders with the UI framegraph taken from the active
 * pipeline's asset, and disabling clears that override again.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Graphics;
using UnityEngine.Rendering.RenderGraphModule;

namespace Drasario.GCU3
{
    [RequireComponent(typeof(DrasarioSRPCamera))]
    public class GCU3DashboardCameraController : MonoBehaviour
    {
        private void OnEnable()
        {
            // Throws if the active pipeline is not a DrasarioRenderPipeline, because the cast
            // gives null.
            DrasarioRenderPipelineAsset asset = (RenderPipelineManager.currentPipeline as DrasarioRenderPipeline).Asset;
            GetComponent<DrasarioSRPCamera>().CustomFramegraph = asset.uiFramegraph;
        }

        private void OnDisable()
        {
            // Null clears the custom framegraph that OnEnable set.
            GetComponent<DrasarioSRPCamera>().CustomFramegraph = null;
        }
    }
}
