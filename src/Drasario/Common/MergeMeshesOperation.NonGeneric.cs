using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Configures the generic merge operation for a given root object: lightmaps are not merged and
    /// shadow casting mode is taken into account.
    /// </summary>
    public class MergeMeshesOperation : MergeMeshesOperation<MergeMeshesOperation>
    {
        public MergeMeshesOperation(GameObject rootObject, List<GameObject> meshesToMerge)
        {
            RootObject = rootObject;
            DontMergeLightmap = true;
            IgnoreShadowCastingMode = false;
            AddMeshesToMerge(meshesToMerge);
        }
    }
}
