/*
 * Copies one submesh's data reference, index, transform and lightmap offset into a MeshCombineData
 * owned by the caller.
 */
using UnityEngine;

namespace Drasario.Common
{
	/// <summary>
	/// SubmeshCombineDataExtractor.
	/// </summary>
	public class SubmeshCombineDataExtractor : ISubmeshCombineDataExtractor
	{
		#region Member Functions Public
		/// <summary>
		/// Fills the caller's combine in place through ref and leaves any other fields as they
		/// were.
		/// </summary>
		public void	Extract(MeshData meshData, int submeshIndex, Matrix4x4 transform, Vector4 lightmapTilingOffset, ref MeshCombineData combine)
		{
			combine.data = meshData;
			combine.subMeshIndex = submeshIndex;
			combine.transform = transform;
			combine.lightmapTilingOffset = lightmapTilingOffset;
		}
		#endregion
	}
}
