using UnityEngine;

namespace Drasario.TrackCommon
{
	/// <summary>
	/// This class defines an additional texture for a render that requires lightmapping. 
	/// When the game is running, the original lightmap and the additional lightmap combine to produce the final lightmap for the renderer.
	/// This class is principally used for the runtime-lightmapping of the current terrain
	/// </summary>
    [AddComponentMenu("TrackCommon/RuntimeLightmapData(TrackCommon)")]
    public class RuntimeLightmapData : MonoBehaviour
    {
		/// <summary>
		/// The lightmap containing the additional calculed lightmap for the current renderer
		/// </summary>
        public Texture AdditiveTexture;
        /// <summary>
        /// The default is (1, 1, 0, 0): x and y are the scale, z and w are the offset. This is the
        /// identity tiling.
        /// </summary>
        [HideInInspector, SerializeField]
        public Vector4 tilingOffset;

        public RuntimeLightmapData()
        {
            tilingOffset = new Vector4(1.0f, 1.0f, 0.0f, 0.0f);
        }
    }
}
