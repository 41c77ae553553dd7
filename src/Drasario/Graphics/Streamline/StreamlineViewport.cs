using System;

namespace Drasario.Graphics.Streamline
{
   /// <summary>
   /// A StreamlineViewport stores various texture and other GPU resources required for DLSS etc, associated with
   /// a single camera.
   /// </summary>
   public struct StreamlineViewport
   {
      /// <summary>
      /// Identifies the camera and tracks when it was last used.
      /// </summary>
      public int lastSeenFrame;
      public int cameraHash;
      public uint cameraFrameIndex;
      public StreamlineResolution resolution;
      public StreamlineConstants constants;
      public  StreamlinePlugin.DLSSMode mode;
      public  StreamlinePlugin.DLSSPreset preset;
      /// <summary>
      /// Native texture pointers that must stay valid during evaluation.
      /// </summary>
      public IntPtr texColorIn;
      public IntPtr texColorOut;
      public IntPtr texDepth;
      public IntPtr texMvec;
      public IntPtr texReactiveMask;
      public IntPtr texAlbedo;
      public IntPtr texSpecularAlbedo; 
      public IntPtr texNormalRoughness;
      public IntPtr texSpecularHitDistance;
      /// <summary>
      /// Uses texReactiveMask only when set.
      /// </summary>
      public bool useReactiveMask;
   }
}
