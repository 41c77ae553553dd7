/*
 * Extension methods that give lateral positions and the centre transform of a road path item in
 * the direction the path travels. When the path traverses the arc backwards, left and right
 * queries are swapped and the transform is turned around.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.RoadGraph
{
  public static class PathItemHelper
  {
    public static Vector3 GetLeftPosition(this PathItem<RoadNode, RoadArc> roadPathItem)
    {
      return roadPathItem.Path.IsReversed(roadPathItem.ArcIndex)
        ? roadPathItem.Arc.GetRightPosition(roadPathItem.BezierTime)
        : roadPathItem.Arc.GetLeftPosition(roadPathItem.BezierTime);
    }

    public static Vector3 GetRightPosition(this PathItem<RoadNode, RoadArc> roadPathItem)
    {
      return roadPathItem.Path.IsReversed(roadPathItem.ArcIndex)
        ? roadPathItem.Arc.GetLeftPosition(roadPathItem.BezierTime)
        : roadPathItem.Arc.GetRightPosition(roadPathItem.BezierTime);
    }

    public static Vector3 GetRoadSideLeftPosition(this PathItem<RoadNode, RoadArc> roadPathItem)
    {
      return roadPathItem.Path.IsReversed(roadPathItem.ArcIndex)
        ? roadPathItem.Arc.GetRoadSideRightPosition(roadPathItem.BezierTime)
        : roadPathItem.Arc.GetRoadSideLeftPosition(roadPathItem.BezierTime);
    }

    public static Vector3 GetRoadSideRightPosition(this PathItem<RoadNode, RoadArc> roadPathItem)
    {
      return roadPathItem.Path.IsReversed(roadPathItem.ArcIndex)
        ? roadPathItem.Arc.GetRoadSideLeftPosition(roadPathItem.BezierTime)
        : roadPathItem.Arc.GetRoadSideRightPosition(roadPathItem.BezierTime);
    }

    public static Matrix4x4 GetTransformRoadCenter(this PathItem<RoadNode, RoadArc> roadPathItem)
    {
      var arcTransform = roadPathItem.Arc.GetTransformRoadCenter(roadPathItem.BezierTime);

      return roadPathItem.Path.IsReversed(roadPathItem.ArcIndex) ? arcTransform * _reversingMatrix : arcTransform;
    }

    /// <summary>
    /// Post-multiplying by a 180° turn about the up axis rotates the arc's local frame in place.
    /// This flips its forward and sideways axes while the position stays on the road centre.
    /// </summary>
    private static readonly Matrix4x4 _reversingMatrix = Matrix4x4.Rotate(Quaternion.AngleAxis(180f, Vector3.up));
  }
}
