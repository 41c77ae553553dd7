using Unity.Mathematics;

namespace Drasario.Ai.DOTS {
  /// <summary>
  /// Describes that goes into computing required path nodes positions (the ones that will be used by the driver to determine which racing line trajectory to follow)
  /// </summary>
  public readonly struct RacingLinePathRequestParameters {
    /// <summary>
    /// Max number of non interpolated nodes for the goal required path
    ///<para>This value should set to the amount of nodes ahead required to slow down for the highest position cost. Also accounting for the goalCost modifier</para>
    /// </summary>
    public readonly int maxNodesCount;

    /// <summary>
    /// Nodes are less likely to be placed in linear line if they're closer than this distance from eachother
    /// </summary>
    public readonly float minDistanceBetweenNodes;

    /// <summary>
    /// This is the distance between nodes on a linear line based on the range between <see cref="minDistanceBetweenNodes"/> and <see cref="maxDistanceBetweenNodes"/>. 
    /// Distance between nodes will evaluate the speed and curvature of the path and use that to determine distance between nodes. 
    /// The lesser the speed and deeper the required curvature of the path, the lesser the distance between nodes, hence the less distance the car will see ahead
    /// As a result, this also defines how fast the car may react to certain racing line events like speed limits or racing line curvature
    /// </summary>
    public readonly float maxDistanceBetweenNodes;

    /// <summary>
    /// Only stores these values; how they are used is decided by the code that reads the struct.
    /// </summary>
    public readonly float pathStartDistanceOffset;
    public readonly int nodeCountBehind;
    public readonly float pathMaxDistance;
    /// <summary>
    /// Stored as a copy, since the struct is readonly and is passed by value.
    /// </summary>
    public readonly CurvatureRadiusPathNodeDistanceModifiers curvatureRadiusPathNodeDistanceModifiers;
    /// <summary>
    /// Presumably caps node spacing in curves, the same way maxDistanceBetweenNodes caps it on
    /// straights.
    /// </summary>
    public readonly float maxDistanceBetweenNodesInCurves;

    /// <summary>
    /// Nothing is checked here: for example, min above max distance, or negative counts, are
    /// accepted as given.
    /// </summary>
    public RacingLinePathRequestParameters (int maxNodesCount, float minDistanceBetweenNodes, float maxDistanceBetweenNodes, float pathStartDistanceOffset, int nodeCountBehind, float pathMaxDistance, CurvatureRadiusPathNodeDistanceModifiers curvatureRadiusPathNodeDistanceModifiers, float maxDistanceBetweenNodesInCurves) {
      this.maxNodesCount = maxNodesCount;
      this.minDistanceBetweenNodes = minDistanceBetweenNodes;
      this.maxDistanceBetweenNodes = maxDistanceBetweenNodes;
      this.pathStartDistanceOffset = pathStartDistanceOffset;
      this.nodeCountBehind = nodeCountBehind;
      this.pathMaxDistance = pathMaxDistance;
      this.curvatureRadiusPathNodeDistanceModifiers = curvatureRadiusPathNodeDistanceModifiers;
      this.maxDistanceBetweenNodesInCurves = maxDistanceBetweenNodesInCurves;
    }
  }
}
