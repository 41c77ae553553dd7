using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS {
  internal readonly struct RacingLineGate {
    /// <summary>
    /// Final position : driving line at <see cref="normalizedDistance"/>
    /// </summary>
    public readonly float3 position;
    /// <summary>
    /// right, up and normal are stored exactly as passed; they are not normalized or kept
    /// orthogonal.
    /// </summary>
    public readonly float3 right;
    public readonly float3 up;

    /// <summary>
    /// Driving line normal at <see cref="normalizedDistance"/>
    /// </summary>
    public readonly float3 normal;

    /// <summary>
    /// The distance from driving line's first point to this node in meters. Also known as pathDistance when applied to Darwin's driving lines
    /// </summary>
    public readonly float normalizedDistance;

    /// <summary>
    /// Internal so that gates are only created inside this assembly.
    /// </summary>
    internal RacingLineGate (float3 position, float3 right, float3 up, float3 normal, float normalizedDistance) {
      this.position = position;
      this.right = right;
      this.up = up;
      this.normal = normal;
      this.normalizedDistance = normalizedDistance;
    }
  }
}
