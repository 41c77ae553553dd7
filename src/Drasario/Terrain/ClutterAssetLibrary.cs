/*
 * Stores clutter placement settings as a Unity asset and maps its serialized entries to per-prefab
 * ClutterAssetLibraryElement settings. Per-library values cover slope, footprint, density, culling
 * distance, channel density and quality importance. Per-element values cover frequency weight,
 * scale range, normal alignment and distance fade. A ClutterAssetLibraryElement can be filled from
 * a ClutterSpawnInfo, which holds the same numbers with the fade type as a uint, and it can be
 * compared against either type. Direct Spawn and Unspawn on the library only log errors.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Graphics.Quality;
using UnityEngine;


namespace Drasario.Terrain
{
    /// <summary>
    /// The attribute adds an entry under that menu path in Unity's Assets &gt; Create menu, so
    /// library assets can be made in the editor.
    /// </summary>
    [CreateAssetMenu(fileName = "ClutterAssetLibrary", menuName = "Drasario/Terrain/Spawn libraries/Clutter Asset Library", order = 0)]
    [Serializable]
    public class ClutterAssetLibrary : PrefabSpawnAssetLibrary
    { 
        [SerializeField]    
        private float _slopeThreshold = 90.0f;
        public float SlopeThreshold => _slopeThreshold;

        [SerializeField]      
        private float _footprint = 1.0f;
        public float Footprint => _footprint;

        [SerializeField]
        private float _densityThreshold;
        public float DensityThreshold => _densityThreshold;

        [SerializeField]  
        private float _cullingDistance = 128.0f;
        public float CullingDistance => _cullingDistance;

        [SerializeField]  
        private int _channelDensity;
        public int ChannelDensity => _channelDensity;

        [SerializeField]         
        private ProceduralPlacementQuality.LayerQualityImportance _layerQualityImportance = ProceduralPlacementQuality.LayerQualityImportance.Medium;
        public ProceduralPlacementQuality.LayerQualityImportance LayerQualityImportance => _layerQualityImportance;

        /// <summary>
        /// This field is private and has no SerializeField, so Unity does not save it. It starts
        /// null, and the first call to GetClutterAssetLibraryElements builds it.
        /// </summary>
        private List<ClutterAssetLibraryElement> _clutterAssetLibraryElements;
        public List<ClutterAssetLibraryElement> GetClutterAssetLibraryElements()
        {
            // The cache is rebuilt only when the element count changes. If elements are replaced
            // but the count stays the same, the old list is still returned.
            if (_clutterAssetLibraryElements == null || _clutterAssetLibraryElements.Count != SerializableElements.Count)
            {
                // A new list replaces the old one, so a list returned by an earlier call is not
                // updated by a rebuild.
                _clutterAssetLibraryElements = new List<ClutterAssetLibraryElement>();
                var count = SerializableElements.Count; 
                for (var i = 0; i < count; i++)
                {
                    // Entries whose object lacks the component give null here and are filtered out
                    // below.
                    var clutterAssetLibraryElement = SerializableElements[i].GetComponent<ClutterAssetLibraryElement>();
                    // Elements without a ClutterAssetLibraryElement component are skipped, and
                    // duplicates are added only once. Because of this, the cached count can be
                    // lower than SerializableElements.Count, which makes the rebuild run on every
                    // call.
                    if (clutterAssetLibraryElement != null && !_clutterAssetLibraryElements.Contains(clutterAssetLibraryElement))
                    {
                        _clutterAssetLibraryElements.Add(clutterAssetLibraryElement);
                    }
                }
            }

            // The cached list itself is returned, so a caller that changes it also changes what
            // later calls return.
            return _clutterAssetLibraryElements;
        }
        /// <summary>
        /// Clutter is expected to go through instancing, so a direct spawn only logs an error and
        /// returns handle 0.
        /// </summary>
        public override int Spawn(Transform parent, ISpawnSeedBase seed)
        {
            IDrasarioLogger.LogError<TerrainTags>(GetType().Name, "Spawn shouldn't be called for the InstancedPrefabSpawnLibrary. Spawn is Handled through the MultiInstanceSpawnSeed and cluster instancing. The standard seeds that points to a ClutterAssetLibrary should have been used during cooking and removed.");
            // Zero is the only handle this method ever returns, and Unspawn ignores its handle.
            return 0;
        }
        public override void Unspawn(int instanceHandle)
        {
            IDrasarioLogger.LogError<TerrainTags>(GetType().Name, "Unspawn shouldn't be called for the InstancedPrefabSpawnLibrary. Spawn is Handled through the MultiInstanceSpawnSeed and cluster instancing. The standard seeds that points to a ClutterAssetLibrary should have been used during cooking and removed.");
        }    
        /// <summary>
        /// Spawn never creates anything, so Cleanup and Reset have no state to release.
        /// </summary>
        public override void Cleanup()
        {
            
        }

        public override void Reset()
        {
 
        }
    }
    
    [Serializable]
    public class ClutterAssetLibraryElement : PrefabLibraryElement
    {
        /// <summary>
        /// The values are 0, 1 and 2 in declaration order. ClutterSpawnInfo stores these same
        /// numbers as a uint.
        /// </summary>
        public enum ClutterFadeType
        {
            None,
            FadeUnderTerrain,
            Dithering
        }

        /// <summary>
        /// The default weight of 1 is used until it is changed in the inspector.
        /// </summary>
        public float FrequencyWeight => _frequencyWeight;
        [SerializeField]  
        private float _frequencyWeight = 1;

        public float MinScale => _minScale;
        [SerializeField]  
        private float _minScale = 1;

        /// <summary>
        /// Both scale bounds default to 1, which gives no scale variation. Nothing here checks that
        /// MinScale is at most MaxScale.
        /// </summary>
        public float MaxScale => _maxScale;
        [SerializeField]  
        private float _maxScale = 1;

        public float AlignToNormal => _alignToNormal;
        [SerializeField]  
        private float _alignToNormal;

        public float FadeMinDistanceRatio => _fadeMinDistanceRatio;
        /// <summary>
        /// Range only limits the inspector slider to 0..1. CopyData can still assign any value.
        /// </summary>
        [SerializeField, Range(0.0f,1.0f)]  
        private float _fadeMinDistanceRatio = 0.75f;

        public ClutterFadeType FadeType => _fadeType;
        [SerializeField]  
        private ClutterFadeType _fadeType;

        /// <summary>
        /// The base class copies its own data first, and then the clutter values are read from the
        /// same item.
        /// </summary>
        public override void CopyData(SerializableLibraryElement item)
        {
            base.CopyData(item);

            // This throws if item is not a ClutterSpawnInfo. The fade type is not copied.
            var clutterSpawnInfo = (ClutterSpawnInfo) item;
            _frequencyWeight = clutterSpawnInfo.FrequencyWeight;
            _minScale = clutterSpawnInfo.MinScale;
            _maxScale = clutterSpawnInfo.MaxScale;
            _alignToNormal = clutterSpawnInfo.AlignToNormal;
            _fadeMinDistanceRatio = clutterSpawnInfo.FadeMinDistanceRatio;
        }

        /// <summary>
        /// All scalar settings are compared with exact float equality. A null argument throws.
        /// </summary>
        public bool Equals(ClutterAssetLibraryElement other)
        {
            // Only the clutter settings are compared. Any data held by the base class is ignored.
            return _frequencyWeight == other.FrequencyWeight &&
                   _minScale == other.MinScale &&
                   _maxScale == other.MaxScale &&
                   _alignToNormal == other.AlignToNormal &&
                   _fadeMinDistanceRatio == other.FadeMinDistanceRatio &&
                   _fadeType == other.FadeType;
        }
        /// <summary>
        /// The enum is cast to uint before the check. For example, a stored FadeType of 1 matches
        /// FadeUnderTerrain, and 2 matches Dithering.
        /// </summary>
        public bool Equals(ClutterSpawnInfo other)
        {
            return _frequencyWeight == other.FrequencyWeight &&
                   _minScale == other.MinScale &&
                   _maxScale == other.MaxScale &&
                   _alignToNormal == other.AlignToNormal &&
                   _fadeMinDistanceRatio == other.FadeMinDistanceRatio &&
                   (uint)_fadeType == other.FadeType;
        }
    }

    /// <summary>
    /// Its fields match ClutterAssetLibraryElement, and CopyData reads them. The defaults are the
    /// same too: weight 1, scales 1 and fade ratio 0.75.
    /// </summary>
    [Serializable]
    public class ClutterSpawnInfo : InstancedPrefabSpawnInfo
    {
        public float FrequencyWeight => _frequencyWeight;
        [SerializeField]  
        private float _frequencyWeight = 1;

        public float MinScale => _minScale;
        [SerializeField]  
        private float _minScale = 1;

        public float MaxScale => _maxScale;
        [SerializeField]  
        private float _maxScale = 1;

        public float AlignToNormal => _alignToNormal;
        [SerializeField]  
        private float _alignToNormal;

        public float FadeMinDistanceRatio => _fadeMinDistanceRatio;
        /// <summary>
        /// As on the element, Range limits only the inspector and is not enforced at runtime.
        /// </summary>
        [SerializeField, Range(0.0f,1.0f)]  
        private float _fadeMinDistanceRatio = 0.75f;

        /// <summary>
        /// This holds the numeric value of ClutterAssetLibraryElement.ClutterFadeType.
        /// </summary>
        public uint FadeType => _fadeType;
        [SerializeField]  
        private uint _fadeType;
    }
        
    /// <summary>
    /// This is a placeholder: its name is a fixed string and its library is always null.
    /// </summary>
    public class ClutterSpawnLibrary
    {
        public string name => "TO REMOVE";
        public SerializableAssetLibrary AssetLibrary => null;
    }
}
