namespace Drasario.Graphics
{
   /// <summary>
   /// Defines how an EPR updates its textures across multiple frames to reduce performance cost and adjust for lighting updates.
   /// </summary>
   public enum ReflectionProbeTimeSlicingMode
   {
      /// <summary>
      /// Defers to the time slicing mode chosen in the quality settings instead of fixing one here.
      /// </summary>
      UseQualitySettings,
      /// <summary>No time slicing, all faces render and convolve in one frame.</summary>
      None,
      /// <summary>
      /// The EPR textures update in the background by distributing work across a set number of frames.
      /// Time slicing is based on the time slicing setting.
      /// </summary>
      DispatchConvolution,
      /// <summary>Faces and convolution renders each face (currently 6) in its own frame.</summary>
      IndividualFaces
   }
}
