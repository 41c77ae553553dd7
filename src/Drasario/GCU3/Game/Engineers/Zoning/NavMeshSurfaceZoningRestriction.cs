/*
 * Picks a random roaming target on a NavMesh surface's walkable area. It builds a box from the
 * surface's baked source bounds, placed at their transformed centre and scaled by the surface's
 * lossy scale. It samples random points on a horizontal plane through that centre and returns the
 * first one that snaps to a walkable position within two units and has a findable edge. After 100
 * failed tries it throws.
 */
using Unity.AI.Navigation;
using UnityEngine.AI;
using UnityEngine;
using System;

namespace Drasario.GCU3.Game.Engineers.Zoning
{
  [Serializable]
  public sealed class NavMeshSurfaceZoningRestriction : IZoningRestriction
  {
    [SerializeField]
    private NavMeshSurface _surface;

    private static float MAX_ATTEMPTS = 100;
    private static float ZONE_RADIUS = 2f;
    private static string VALIDE_AREA_NAME = "Walkable";


    Vector3 IZoningRestriction.ChoseRoamingTargetLocation()
    {
      var navmeshBounds = _surface.navMeshData.sourceBounds;
      var navmeshCenter = _surface.transform.TransformPoint(navmeshBounds.center);
      var scale = Vector3.Scale(navmeshBounds.size, _surface.transform.lossyScale);
      var navmeshOrientedBounds = new Bounds(navmeshCenter, scale);

      // An area mask with only the walkable area's bit set, so sampling and edge queries ignore
      // every other area.
      var restrictedArea = 1 << NavMesh.GetAreaFromName(VALIDE_AREA_NAME);

      for (int i = 0; i < MAX_ATTEMPTS; i++)
      {
        if (NavMesh.SamplePosition(GetRandomPointInBounds(navmeshOrientedBounds), out var navMeshHit, ZONE_RADIUS, restrictedArea)) //Walkable bit
        {
          if (NavMesh.FindClosestEdge(navMeshHit.position, out var edgeHit, restrictedArea)) //Walkable bit
          {
            return navMeshHit.position;
          }
        }
      }

      throw new Exception("Failed to find valid point on NavMesh after " + MAX_ATTEMPTS + " attempts.");
    }

    private Vector3 GetRandomPointInBounds(Bounds bounds)
    {
      float x = UnityEngine.Random.Range(bounds.min.x, bounds.max.x);
      float z = UnityEngine.Random.Range(bounds.min.z, bounds.max.z);
      return new(x, bounds.center.y, z);
    }
  }
}
