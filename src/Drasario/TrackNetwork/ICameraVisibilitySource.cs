using System.Collections.Generic;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Gives per camera visibility of the track root meshes and blocks.
    /// </summary>
    public interface ICameraVisibilitySource
    {
        /// <summary>
        /// Must be called before the other members; it picks the camera they answer for.
        /// </summary>
        bool PrepareCameraVisibility(Camera camera);
        bool IsRootMeshVisible(int rootMeshIndex);
        void FillAdditionalRendererBlocks(HashSet<int> blocks);
        void FillBillboardVisibleBlocks(HashSet<int> blocks);
    }
}
