using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// MergeConfiguration Interface : These profile asset are here to specify the limitation and the authorization of the merge done by the
    /// MeshCombineStudio
    /// </summary>
    public abstract class IMergeConfiguration : ScriptableObject
    {
        /// <summary>
        /// Return the information to join to the CombineMeshes. The implemantation of this method define which data we want to join in the
        /// combined mesh
        /// </summary>
        /// <param name="renderer"></param>
        /// <returns></returns>
        public abstract IMergeTransferedDataContainer GetDataToTransfer(Renderer renderer);

        /// <summary>
        /// Define if we can merge the current mesh renderer in this group or if we need to start a new combine group
        /// </summary>
        /// <param name="currentMergeGroup"></param>
        /// <param name="meshRenderer"></param>
        /// <returns></returns>
        public abstract bool IsValidMergeGroup(CombineGroup currentMergeGroup, MeshRendererData meshRenderer);
    }
}
