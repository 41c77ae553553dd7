namespace Drasario.Graphics.Denoisers
{
   
   /// <summary>
   /// Denoiser definition
   /// Typically all you'll need to control:
   /// - Denoiser type, this dictates settings used and output of the denoiser
   /// - Denoiser settings, parameters to control the denoiser quality of each denoiser type
   /// </summary>
   public struct NRDDenoiser
   {
      /// <summary>
      /// alive marks a slot in use.
      /// </summary>
      public int                 id;
      public bool                alive;

      /// <summary>
      /// Identifies the camera that owns this denoiser.
      /// </summary>
      public int                 cameraHash;
      public NRDDenoiserType     denoiserType;
      public NRDDenoiserResolution    resolution;
      public NRDDenoiserSettings settings;

      /// <summary>
      /// Frame this denoiser was last used, for releasing stale entries.
      /// </summary>
      public uint                lastSeenFrame;
      public NRDDenoiserGlobals  globals;
   }
}
