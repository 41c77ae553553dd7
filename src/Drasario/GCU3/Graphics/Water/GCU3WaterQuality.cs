using UnityEngine;

namespace Drasario.GCU3.Graphics.Water
{
    /// <summary>
    /// Quality asset that sets pool sizes and level-of-detail limits for the water rendering.
    /// </summary>
    [CreateAssetMenu(fileName = "GCU3WaterQuality", menuName = "Drasario/GCU3/Graphics/Water/WaterQuality", order = 0)]
    public class GCU3WaterQuality : Common.Quality.Quality
    {
        /// <summary>Foam texture used for the rendering.</summary>
        [SerializeField]
        public Texture2D FoamTexture = null;

        /// <summary>
        /// Whether we should use the vertex displacement (influenced by waves, by displacement textures, etc),
        /// for the final evaluation of the water surface
        /// </summary>
        [SerializeField]
        public bool UseDisplacement = true;

        ///<summary>Maximum number of different materials supported by resource pools</summary>
        [SerializeField]
        [Min(1)]
        public int MaxWaterMaterial = 32;

        ///<summary>Maximum number of waves supported by resource pools</summary>
        [SerializeField]
        [Min(4)]
        public int MaxWaves = 4096;

        ///<summary>Maximum number of waves supported by shader</summary>
        [SerializeField]
        [Min(4)]
        public int MaxWavesDisplayed = 512;

        /// <summary>
        /// Upper bound on the number of bounded water zones.
        /// </summary>
        [SerializeField]
        [Range(1, 256)]
        public int MaxWaterZone = 128;

        /// <summary>
        /// Upper bound on the number of infinite water zones.
        /// </summary>
        [SerializeField]
        [Range(1, 256)]
        public int MaxInfiniteWaterZone = 1;

        ///<summary>Maximum number of tiles supported by resource pools</summary>
        [SerializeField]
        [Min(1)]
        public int MaxTile = 4096;

        ///<summary>Maximum resolution of a tile that can be stored</summary>
        [SerializeField]
        [Min(64)]
        public int MaxTileResolution = 256;

        ///<summary>Number of blocks per patch edge.</summary>
        [SerializeField]
        [Min(1)]
        public int PatchResolution = 16;

        ///<summary>Maximum subdivision level for LOD tiles and patches.</summary>
        [SerializeField]
        [Range(1, 14)]
        public int MaxSubdivision = 8;

        ///<summary>Distance at which the waves will fade to flat water (in meters).</summary>
        [SerializeField]
        [Min(1)]
        public float InfiniteFarDistance = 5000f;

        /// <summary>
        /// Distance, in meters, used for the minimum-resolution end of the resolution falloff.
        /// </summary>
        [SerializeField]
        public float ResMinDistanceInMeters = 1024f;

        /// <summary>
        /// Distance, in meters, used for the maximum-resolution end; the minimum of 0.001 keeps it
        /// above zero.
        /// </summary>
        [SerializeField]
        [Min(0.001f)]
        public float ResMaxDistanceInMeters = 1f;

        /// <summary>
        /// Blend weight for the resolution falloff between the two distances, limited to 0 to 1.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        public float ResLambda = 0.2f;

        [SerializeField]
        public float WaveDetailsBias=0;

        ///<summary>Resolution of the caustics for the infinite effect.</summary>
        [SerializeField]
        public CausticsResolution CausticsResolution = CausticsResolution.High_2048;

        ///<summary>Depth at which the caustics decay.</summary>
        [SerializeField]
        [Min(1)]
        public float InfiniteCausticsFarDistance = 50f;
        /// <summary>
        /// Depth at which the caustics decay for rectangular water zones.
        /// </summary>
        [SerializeField]
        [Min(1)]
        public float RectCausticsFarDistance = 50f;

        /// <summary>
        /// Uses the same 0 to 14 range as MaxSubdivision.
        /// </summary>
        [SerializeField]
        [Range(0,14)]
        public int MinLODToFadeUnderTerrain = 0;

        [SerializeField]
        public bool CausticsEnabled = true;
    }
}
