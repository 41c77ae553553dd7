/*
 * Shared denoiser state: maximum size and queued frames, frame id, delta time, a reload flag, and
 * an IntPtr named denoisers.
 */
using System;

namespace Drasario.Graphics.Denoisers
{
   public struct NRDDenoiserGlobals
   {
      public uint                maxWidth;
      public uint                maxHeight;
      public uint                maxQueuedFrames;
      public uint                frameId;
      public float               deltaTime;
      public bool                needPluginReload;
      public IntPtr              denoisers;
   }
}
