/*
 * Bundle of everything one shadow draw receives: the camera and its depth, the target texture and
 * depth slice, viewport and pixel rect, view and projection matrices, split data, a layer mask
 * test, culling projection type, object filter, a last-cascade flag and a flag for Unity shadows.
 * It is passed by value to IShadowRenderer and to the function pointers in
 * AdditionalShadowRenderer.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Shadow
{
   public struct ShadowRenderParameters
   {
      // internal data for rendering shadows
      public Camera                         camera;
      public RenderTextureData              cameraDepth;
      public bool                           isLastShadowCascade;
      public RenderTexture                  renderTarget;
      public int                            renderTargetDepthSlice;
      public int                            unityLightIndex;
      public Rect                           viewport;
      public Rect                           pixelRect;
      public Matrix4x4                      projectionMatrix;
      public Matrix4x4                      viewMatrix;
      public ShadowSplitData                splitData;
      public bool                           useRenderingLayerMaskTest;
      public uint                           renderingLayerMask;
      public BatchCullingProjectionType     cullingProjectionType;
      public ShadowObjectsFilter            objectFilter;
      public bool                           drawUnityShadows;
   }
}
