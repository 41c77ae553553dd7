/*
 * Builds a track preview mesh from a number of steps per block, optionally with road sides, then
 * updates it from a position.
 */
using UnityEngine;

namespace Drasario.TrackCommon
{
    public interface ITrackPreviewMeshGenerator
    {
        int BlockVisibility { get; set; }
        Mesh Mesh { get; }
        void Clear();
        Mesh GenerateMesh(int stepsByBlock, bool includeRoadSide, float fixedRoadWidth = -1.0f);
        void Update(Vector3 position);
    }
}
