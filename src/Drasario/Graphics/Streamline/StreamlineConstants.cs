/*
 * Per-frame camera constants: clip, view, lens and previous-clip transforms, a world-view pair,
 * jitter and motion vector scale, pinhole offset, camera position and basis vectors, near, far,
 * FOV and aspect, an invalid motion value, seven booleans for depth and motion vector conventions,
 * and a minimum depth separation. Matrices come in opposite-direction pairs such as clipToPrevClip
 * and prevClipToClip, so both directions are stored rather than derived.
 */
using Unity.Mathematics;

namespace Drasario.Graphics.Streamline
{
   public struct StreamlineConstants
   {
      public float4x4   cameraViewToClip;
      public float4x4   clipToCameraView;
      public float4x4   clipToLensClip;
      public float4x4   clipToPrevClip;
      public float4x4   prevClipToClip;

      public float4x4   worldToCameraView;
      public float4x4   cameraViewToWorld;

      public float2     jitterOffset;
      public float2     mvecScale;

      public float2   cameraPinholeOffset;
      public float3   cameraPos;
      public float3   cameraUp;
      public float3   cameraRight;
      public float3   cameraFwd;

      public float cameraNear;
      public float cameraFar;
      public float cameraFOV;
      public float cameraAspectRatio;

      public float    motionVectorsInvalidValue;
      
      public bool depthInverted;
      public bool cameraMotionIncluded;
      public bool  motionVectors3D;
      public bool  reset;
      public bool orthographicProjection;
      public bool  motionVectorsDilated;
      public bool  motionVectorsJittered;
      public float minRelativeLinearDepthObjectSeparation;
   };
}
