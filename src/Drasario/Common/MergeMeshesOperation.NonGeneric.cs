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
        public MergeMeshesOperation(GameObject rootObject, List<GameObject> meshesToMerge) : base(CreateMergeConfig())
        {
            RootObject = rootObject;
            DontMergeLightmap = true;
            IgnoreShadowCastingMode = false;
            AddMeshesToMerge(meshesToMerge);
        }

        /// <summary>
        /// The base constructor reads the flags before they are set here, so the configuration is
        /// built with them already applied.
        /// </summary>
        private static IMergeConfiguration CreateMergeConfig()
        {
            DefaultMergeConfiguration config = ScriptableObject.CreateInstance<DefaultMergeConfiguration>();
            config.MergeLightmap = false;
            config.IgnoreShadowCastingMode = false;
            return config;
        }
    }
}
