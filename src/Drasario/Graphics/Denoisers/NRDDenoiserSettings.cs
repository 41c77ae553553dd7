/*
 * Per-frame denoiser inputs: current and previous projection and view matrices and camera jitter,
 * native IntPtr handles for input, output and guide textures, and the RELAX and REBLUR settings
 * blocks. Each matrix and jitter sits beside its previous-frame counterpart, so both frames travel
 * together in one value.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics.Denoisers
{
   public struct NRDDenoiserSettings
   { 
      public Matrix4x4           projectionMatrix;
      public Matrix4x4           previousProjectionMatrix;

      public Matrix4x4           viewMatrix;
      public Matrix4x4           previousViewMatrix;

      public Vector2             cameraJitter;
      public Vector2             previousCameraJitter;
      
      public IntPtr              radianceDiffHitDistInput;
      public IntPtr              radianceSpecHitDistInput;
      public IntPtr              radianceDiffOutput;
      public IntPtr              radianceSpecOutput;
      public IntPtr              motionVectorRT;
      public IntPtr              viewDepthRT;

      public IntPtr              normalRoughnessRT;
      public RELAXDenoiserSettings.Data      relaxSettings;
      public REBLURDenoiserSettings.Data      reblurSettings;
      public IntPtr              validationRT;
   };
}
