/*
 * Ten floats, 40 bytes in declared order, tuning camera-based tilting, pigmentation blend and
 * intensity range, and animation reduction, motion intensities and speed.
 */
namespace Drasario.Graphics.ProceduralPlacement
{
   public struct ProceduralPlacementPrefabMaterial
   {
      public float cameraBasedTilting;
      public float pigmentationBlendHeight;
      public float pigmentationBlendDistance;
      public float pigmentationMinimumIntensity;
      public float pigmentationMaximumIntensity;
      public float animationReductionHeight;
      public float animationReductionDistance;
      public float animationSmallMotionIntensity;
      public float animationLargeMotionIntensity;
      public float animationSpeed;
   }
}
