/*
 * Base for objects placed on the spline graph; the manager updates Location and reports distances
 * through UpdateDistance, which does nothing by default.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
  public abstract class SplineAgent
  {
    public SplineLocation Location;

    public abstract Vector3 GetPosition();
    public abstract float GetRadius();

    public virtual bool IsStatic => false;

    public virtual void UpdateDistance(float distance)
    {
    }
  }
}
