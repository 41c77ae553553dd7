/*
 * Scene component for a light that, once registered, asks for a shadow map redraw by setting the
 * request flag on its light data.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public class DrasarioLight : GraphicsObjectComponent<LightsManager, LightData, DrasarioLight>
    {
        public void RenderShadowMap()
        {
            if (Handle != GraphicsObjectHandle.Invalid)
            {
                GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Get(Handle).ShouldRenderShadowMap = true;
            }
        }
    }
}
