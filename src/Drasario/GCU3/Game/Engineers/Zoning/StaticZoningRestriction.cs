/*
 * Picks a roaming target uniformly inside an axis-aligned box given by two serialized corners.
 * With the default corners, y is always 0 and x and z fall between 0 and 1.
 */
using UnityEngine;
using System;

namespace Drasario.GCU3.Game.Engineers.Zoning
{
  [Serializable]
  public sealed class StaticZoningRestriction : IZoningRestriction
  {
    [SerializeField]
    private Vector3 _minCorner = Vector3.zero;
    [SerializeField]
    private Vector3 _maxCorner = new(1f,0f,1f);

    Vector3 IZoningRestriction.ChoseRoamingTargetLocation()
    {
      return new(UnityEngine.Random.Range(_minCorner.x, _maxCorner.x),
                 UnityEngine.Random.Range(_minCorner.y, _maxCorner.y),
                 UnityEngine.Random.Range(_minCorner.z, _maxCorner.z));
    }
  }
}
