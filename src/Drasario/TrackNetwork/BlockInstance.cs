/*
 * Pooled record that ties a model to what was built for it, either renderer data or a GameObject,
 * plus two visibility switches; Reset empties it so it can be reused.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class BlockInstance : IResetable
    {
        public BlockModel Model;
        public MeshRendererData MeshRendererData;
        public GameObject GameObject;
        public bool DisabledLightmapping;
        public bool Hidden;

        public virtual void Reset()
        {
            Model = null;
            MeshRendererData = null;
            GameObject = null;
            DisabledLightmapping = false;
            Hidden = false;
        }
    }
}
