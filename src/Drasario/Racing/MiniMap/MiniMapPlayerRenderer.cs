/*
 * Draws one quad for the displayed actor into the minimap command buffer each frame. Initialize
 * must run before UpdateComponent: it caches the actor's transform, builds the quad mesh and
 * copies the minimap mode. Release destroys the mesh.
 */
namespace Drasario.Racing.MiniMap
{
#region Using Directives

using Drasario.Graphics;

using UnityEngine;
using UnityEngine.Rendering;

#endregion

	/// <summary>
	/// Describes a player renderer for the minimap
	/// </summary>
	public class MiniMapPlayerRenderer : IMiniMapComponent
	{
		[SerializeField]
		private Material _material;

		[SerializeField]
		private float _scale = 40;

		private Transform _actorTransform;
		private Mesh _mesh;
		private MiniMapRenderer.MiniMapMode _mode = MiniMapRenderer.MiniMapMode.ThreeDimension;

		public override void Initialize(MiniMapRenderer miniMap)
		{
			_actorTransform = miniMap.DisplayedActor.transform;
			_mesh = GraphicsHelper.BuildQuadMesh(1, true, false, 1.0f, 1.0f, true, false);
			_mode = miniMap.Mode;
			// Depth writes are turned off on the shared material, so the quad leaves the depth
			// buffer unchanged.
			_material.SetInt("_ZWrite", 0);
		}

		public override void Release()
		{
			_actorTransform = null;
			Destroy(_mesh);
			_mesh = null;
		}

		public override void UpdateComponent(CommandBuffer buffer)
		{
			Vector3 position;
			Quaternion rotation;
			if(_mode == MiniMapRenderer.MiniMapMode.ThreeDimension)
			{
				// Full 3D mode lifts the quad one unit above the actor and keeps its whole
				// rotation.
				position = _actorTransform.position + Vector3.up;
				rotation = _actorTransform.rotation;
			}
			else
			{
				position = _actorTransform.position;
				// Other modes squash height to 1% plus 0.1, the same flattening the race points
				// use, so y = 50 becomes 0.6; only the yaw is kept so the quad lies flat.
				position.y *= 0.01f;
				position.y += 0.1f;
				rotation =  Quaternion.Euler(0.0f, _actorTransform.rotation.eulerAngles.y, 0.0f);
			}
			Matrix4x4 matrix = Matrix4x4.TRS(position, rotation, Vector3.one * _scale);
			buffer.DrawMesh(_mesh, matrix, _material);
		}
	}
}
