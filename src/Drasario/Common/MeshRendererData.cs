/*
 * Bundles a mesh renderer's materials, lightmap placement, world matrix and mesh, which may exist
 * as a pending task, its data, or an engine mesh.
 */
using System.Threading.Tasks;

using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Common
{
	public	class	MeshRendererData	:	IResetable	{
		#region Public Fields

		/// <summary>
		/// Materials to apply to the MeshRenderer
		/// </summary>
		public Material[] Materials;

		public Vector4	LightmapTilingOffset;

		public int	LightmapIndex;
		
		public Matrix4x4	LocalToWorld;

		public Task<MeshData>	MeshDataTask;

		public MeshData	MeshData;

		public	Mesh	Mesh;

		public IMergeTransferedDataContainer	DataToTransfer;

		/// <summary>
		/// Used to display Shadows
		/// </summary>

		public ShadowCastingMode ShadowCastingMode = ShadowCastingMode.On;

		/// <summary>
		/// Clears only the materials and mesh fields; the lightmap values, matrix, transfer data
		/// and shadow mode keep their values.
		/// </summary>
		public	virtual void	Reset()	{
			Materials = null;
			Mesh = null;
			if (MeshData != null)	{
				MeshData.Reset();
			}
			MeshData = null;
			MeshDataTask = null;
		}
		#endregion Public Fields
	}
}
