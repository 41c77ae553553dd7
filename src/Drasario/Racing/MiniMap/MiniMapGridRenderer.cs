/*
 * Draws one large quad with the given material under the displayed vehicle every update. The quad
 * follows the vehicle's position but not its rotation. Initialize caches the actor's transform and
 * builds the mesh; after Release destroys the mesh, updates draw nothing.
 */
using UnityEngine;
using UnityEngine.Rendering;

using Drasario.Graphics;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.Racing.MiniMap
{
    public class MiniMapGridRenderer : IMiniMapComponent
    {
        [SerializeField]
        private Material _material = null;
        [SerializeField]
        private float _verticalOffset = -5f;

        private Transform _actorTransform = null;

        private Mesh _mesh = null;

        public override void Initialize(MiniMapRenderer miniMap)
        {
            _actorTransform = miniMap.DisplayedActor.transform;
            _mesh = GraphicsHelper.BuildQuadMesh(1);
        }

        public override void Release()
        {
            _actorTransform = null;

            if (_mesh != null)
            {
                Object.Destroy(_mesh);
                _mesh = null;
            }
        }

        public override void UpdateComponent(CommandBuffer buffer)
        {
            if (_mesh == null)
            {
                return;
            }

            // The unit quad is scaled by 1000 and placed _verticalOffset (default -5) below the
            // vehicle, with identity rotation.
            buffer.DrawMesh(_mesh, Matrix4x4.TRS(_actorTransform.position + Vector3.up * _verticalOffset, Quaternion.identity, Vector3.one * 1000f), _material);
        }
    }
}
