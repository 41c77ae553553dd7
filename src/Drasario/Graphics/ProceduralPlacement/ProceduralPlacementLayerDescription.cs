/*
 * Per-layer placement thresholds and distances as floats; densityMapChannel is also a float, and
 * importance is a signed int.
 */
namespace Drasario.Graphics.ProceduralPlacement
{
   [System.Serializable]
   public struct ProceduralPlacementLayerDescription
   {
      public float footprint;
      public float slopeThreshold;
      public float densityThreshold;
      public float densityMapChannel;
      public float cullingDistance;
      public int importance;
   }
}
