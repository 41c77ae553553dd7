/*
 * A menu-creatable Quality asset holding terrain tuning values, exposed through read-only
 * properties. A few properties reshape the stored value. Enum fields are turned into integers, and
 * the virtual texture side size is rounded down to a multiple of 256. Subdivision distance
 * thresholds start from a nine-entry default set in the constructor.
 * FillWithAutomaticDistThresholds can regenerate them in place as a blend of geometric and linear
 * spacing, ending at the configured max distance.
 */
using UnityEngine;
using UnityEngine.Serialization;

using Drasario.Common.Quality;

namespace Drasario.Terrain
{
    [CreateAssetMenu(fileName = "TerrainQuality", menuName = "Drasario/Terrain/Terrain quality", order = 0)]
    public class TerrainQuality : Quality
    {
        #region Fields

        [SerializeField]
        private PatchPerTile _patchesPerTile = PatchPerTile.PatchPerTile256;
        /// <summary>
        /// Both texture resolution fields carry the same former name, so an asset saved with the
        /// single old field loads that value into both.
        /// </summary>
        [FormerlySerializedAs("_decalAndDetailTextureResolution")]
        [SerializeField]
        private DecalAndDetailTextureResolution _decalTextureResolution = DecalAndDetailTextureResolution.FullRes;
        [FormerlySerializedAs("_decalAndDetailTextureResolution")]
        [SerializeField]
        private DecalAndDetailTextureResolution _detailTextureResolution = DecalAndDetailTextureResolution.FullRes;
        [SerializeField]
        private bool _decalHexTiling = true;
        [SerializeField]
        private bool _detailHexTiling = true;
        [SerializeField]
        private bool _compressGPUGeneratedNormalMaps = true;
        [SerializeField]
        private int _maximumLoadedNodes = 512;
        [SerializeField]
        private float[] _terrainLODDistThreshold = new float[] { 500f, 1000f, 2000f, 3000f, 4000f, 5000f, 6000f, 7000f, 8000f, 9000f, 10000 };
        [SerializeField]
        private int _maxNormalMapsBuildPerFrame = 2;
        [SerializeField]
        private bool _shadowsEnabled = true;
        [SerializeField]
        private bool _doShadowsDisplacement = false;
        [SerializeField]
        private uint _shadowDisplacementMaxSubdivisions = 1;
        [SerializeField]
        private bool _doReflectionsDisplacement = false;
        [SerializeField]
        private uint _reflectionDisplacementMaxSubdivisions = 1;
        [SerializeField]
        private bool _doDisplacement = true;
        [SerializeField]
        private uint _displacementMaxSubdivisions = 4;
        [SerializeField]
        private bool _automaticDistThreshold = false;
        [SerializeField]
        private float _automaticDistThresholdMaxDistance = 32;
        [SerializeField]
        private float _automaticDistThresholdLambda = 0.5f;
        /// <summary>
        /// Ordered from largest at index 0 down to 0 at the last index; its length sets how many
        /// levels FillWithAutomaticDistThresholds fills.
        /// </summary>
        [SerializeField]
        private float[] _subdivisionDistThreshold;
        [SerializeField]
        private bool _useRVT = true;
        [SerializeField]
        private bool _compressRVT = true;
        [SerializeField]
        private uint _rvtMaxPageBakingPerFrame = 4;
        [SerializeField]
        private uint _rvtTexelCountPerMeter = 1024;
        [SerializeField]
        private uint _rvtPhysicalTexturesSideSize = 8192;

        #endregion

        #region Properties

        /// <summary>
        /// The enum's underlying integer is used directly as the count, cast through int and then
        /// to uint.
        /// </summary>
        public uint PatchesPerTile => (uint)(int)_patchesPerTile;
        /// <summary>
        /// The enum's integer value is exposed unchanged as a mip shift.
        /// </summary>
        public int DecalTextureResReductionMIPShift => (int)_decalTextureResolution;
        public int DetailTextureResReductionMIPShift => (int)_detailTextureResolution;
        public bool DecalHexTiling => _decalHexTiling;
        public bool DetailHexTiling => _detailHexTiling;
        public bool CompressGPUGeneratedNormalMaps => _compressGPUGeneratedNormalMaps;
        public int MaximumLoadedNodes => _maximumLoadedNodes;
        public float[] TerrainLODDistThreshold => _terrainLODDistThreshold;
        public int MaxNormalMapsBuildPerFrame => _maxNormalMapsBuildPerFrame;
        public bool ShadowsEnabled => _shadowsEnabled;

        public bool DoShadowsDisplacement => _doShadowsDisplacement;
        public uint ShadowDisplacementMaxSubdivisions => _shadowDisplacementMaxSubdivisions;

        public bool DoReflectionsDisplacement => _doReflectionsDisplacement;
        public uint ReflectionDisplacementMaxSubdivisions => _reflectionDisplacementMaxSubdivisions;

        public bool DoDisplacement => _doDisplacement;
        public uint DisplacementMaxSubdivisions => _displacementMaxSubdivisions;

        public float[] SubdivisionDistThreshold => _subdivisionDistThreshold;

        public bool UseRVT => _useRVT;
        public bool CompressRVT => _compressRVT;
        public uint RvtMaxPageBakingPerFrame => _rvtMaxPageBakingPerFrame;
        public uint RvtTexelCountPerMeter => _rvtTexelCountPerMeter;

        /// <summary>
        /// Rounds down to a multiple of 256: 8192 stays 8192, 1000 becomes 1000 - 232 = 768, and
        /// anything below 256 becomes 0.
        /// </summary>
        public uint RvtPhysicalTexturesSideSize => _rvtPhysicalTexturesSideSize - (_rvtPhysicalTexturesSideSize % 256);

        #endregion

        #region Constructors

        /// <summary>
        /// Guarantees a non-null default threshold array; serialized values loaded for an asset
        /// replace it afterwards.
        /// </summary>
        private TerrainQuality()
        {
            ResetDistThresholdsToDefault();
        }

        #endregion

        /// <summary>
        /// Does nothing on a null or empty array and never changes its length, only its contents.
        /// </summary>
        public void FillWithAutomaticDistThresholds()
        {
            if (_subdivisionDistThreshold != null &&
               _subdivisionDistThreshold.Length != 0)
            {
                const float minDistance = 0.01f;
                float maxDistance = _automaticDistThresholdMaxDistance;
                float lambda = _automaticDistThresholdLambda;
                // Number of intervals between the first and last entries; the default 9-entry
                // array gives 8.
                int patchSubdivision = _subdivisionDistThreshold.Length - 1;

                // With the default max distance of 32 this is 32 / 0.01 = 3200.
                float ratio = maxDistance / minDistance;

                // For a one-entry array both writes hit index 0, and the max distance wins because
                // it is written second.
                _subdivisionDistThreshold[patchSubdivision] = 0;
                _subdivisionDistThreshold[0] = _automaticDistThresholdMaxDistance;

                for(int i = 1; i < patchSubdivision; ++i)
                {
                    float z = (float)i / patchSubdivision;

                    // lambda 0 gives pure geometric spacing and 1 gives pure linear spacing. With
                    // the defaults (max 32, lambda 0.5, 8 intervals), i = 1 gives z = 0.125,
                    // geometric ≈ 0.0274 and linear ≈ 4.009, so the stored value is ≈ 2.02.
                    float distanceThreshold = Mathf.Lerp(minDistance * Mathf.Pow(ratio, z), minDistance + (maxDistance - minDistance) * z, lambda);
                    // Fills from the end, so i = 1 lands at index Length - 2; both blended terms
                    // grow with z, so the array stays descending from max at index 0 to 0 at the
                    // end.
                    _subdivisionDistThreshold[(_subdivisionDistThreshold.Length) - (i + 1)] = distanceThreshold;
                }

            }
        }

        public void ResetDistThresholdsToDefault()
        {
            // Halves from 32 down to 0.25, then ends at 0.
            _subdivisionDistThreshold = new float[] { 32, 16, 8, 4, 2, 1, 0.5f, 0.25f, 0f };
        }

    }
}
