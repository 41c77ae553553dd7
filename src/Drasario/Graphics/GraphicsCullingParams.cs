/*
 * Bundles SRP culling results with shadowed-light and main directional light data.
 */
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct GraphicsCullingParams
    {
        public CullingResults srpCullingResults;
        public ShadowedLights shadowedLights;
        public MainDirectionalLight mainDirectionalLight;
    }
}
