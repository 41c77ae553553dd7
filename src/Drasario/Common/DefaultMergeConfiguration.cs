using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Common
{
	/// <summary>
	/// Merge mesh's configuration : the basic configuration script. Merge if shadow casting is the same and if light map indexes are the same
	/// </summary>
	public class DefaultMergeConfiguration : IMergeConfiguration
	{
		public bool IgnoreShadowCastingMode = true;
		public bool MergeLightmap; 

		/// <summary>
		/// By default, no data is join per Renderer
		/// </summary>
		/// <param name="renderer"></param>
		/// <returns></returns>
		public override IMergeTransferedDataContainer GetDataToTransfer(Renderer renderer)
		{
			// Null means nothing is transferred for this renderer.
			return null;
		}

		/// <summary>
		/// Check whether or not we can merge a mesh according to the shadow casting and the lightmap index
		/// </summary>
		/// <param name="currentMergeGroup"></param>
		/// <param name="meshRenderer"></param>
		/// <returns></returns>
		public override bool IsValidMergeGroup(CombineGroup currentMergeGroup, MeshRendererData meshRenderer)
		{
		    // Each flag, when set, skips its check. With the defaults, only the lightmap index
		    // must match and shadow casting mode is ignored.
		    return (currentMergeGroup.LightmapIndex == meshRenderer.LightmapIndex || MergeLightmap) && (currentMergeGroup.ShadowCastingMode == meshRenderer.ShadowCastingMode || IgnoreShadowCastingMode);
		}
	}

}
