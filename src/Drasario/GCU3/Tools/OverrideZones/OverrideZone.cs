/*
 * Editor-side marker for a terrain override region. Its type selects an export folder and a
 * preview colour from a static table, and its serialized fields carry per-type parameters such as
 * biomes, a vegetation ratio, a clutter library or road presets. One shared material is pushed to
 * every child MeshRenderer on Awake and whenever children change, and it is recoloured when the
 * type changes. Export paths are built under the project root: a fixed terrains source folder,
 * then the terrain name, the type's relative folder and the object's name with an .fbx extension.
 */
using Drasario.Common;
using Drasario.GCU3.BiomeLibraries;
using Drasario.GCU3.Extensions;
using Drasario.GCU3.RoadPresets;
using Drasario.Terrain;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasario.GCU3.Tools.OverrideZones
{
    /// <summary>
    /// ExecuteInEditMode makes Awake and OnTransformChildrenChanged run in the editor as well, so
    /// previews update outside play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class OverrideZone : MonoBehaviour

    {
        #region Enums

        /// <summary>
        /// Each value has an entry in OVERRIDE_INFO; a new value needs one there too, or
        /// GetExportPath logs an error and ColorizeMaterial's indexer throws.
        /// </summary>
        public enum OverrideType
        {
            FlattenHeightPostErosion,
            SubtractHeight,
            AddHeight,
            KeepTerrace,
            KeepSlope,
            AddBeach,
            AddEscarpments,
            AddStillWaterBodies,
            DenyRoadTerraformBridge,
            DenyRoadTerraformTunnel,
            FitTerrainToTunnel,
            FlattenHeightPostRoads,
            SpawnVillage,
            RemoveBuildings,
            RemoveCliffs,
            CreateAvailableMask,
            ForceTerrainBiome,
            ForceTerrainMaterial,
            CreateField,
            RemoveVegetation,
            AddClutterLibrary,
            RemoveClutter,
            ForceTerrainColor,
            AddCliff,
            CreateHoles,
            ReduceVegetation,
            UseRoadPreset,
            RemoveCliffsVegetation
        }

        #endregion

        #region Properties

        public OverrideType Type
        {
            get => _type;
            set
            {
                // Setting the same type again skips recolouring; a new type recolours the shared
                // material at once.
                if (value == _type)
                    return;

                _type = value;
                ColorizeMaterial();
            }
        }

        public MicroBiome TerrainBiome
        {
            get => _terrainBiome;
            set => _terrainBiome = value;
        }

        public MicroBiome FieldBiome
        {
            get => _fieldBiome;
            set => _fieldBiome = value;
        }

        public int ReduceVegetationRatio
        {
            get => _reduceVegetationRatio;
            set => _reduceVegetationRatio = value;
        }

        public ClutterAssetLibrary ClutterAsset
        {
            get => _clutterAsset;
            set => _clutterAsset = value;
        }

        public RoadPresetsMetaLibrary RoadPreset
        {
            get => _roadPresets;
            set => _roadPresets = value;
        }

        #endregion

        #region Structs

        /// <summary>
        /// A type's folder, relative to the terrain's source directory, and its preview colour.
        /// </summary>
        public struct OverrideZoneInfos
        {
            #region Fields

            public string Path;
            public Color Color;

            #endregion

            #region Constructors

            public OverrideZoneInfos(string path, Color color)
            {
                Path = path;
                Color = color;
            }

            #endregion
        }

        #endregion

        #region Fields

        /// <summary>
        /// Keys are the 28 OverrideType values, each mapped to its own relative folder; several
        /// types share one preview colour, so colour alone does not identify a type.
        /// </summary>
        public static readonly Dictionary<OverrideType, OverrideZoneInfos> OVERRIDE_INFO = new Dictionary<OverrideType, OverrideZoneInfos>()
        {
            { OverrideType.FlattenHeightPostErosion,new OverrideZoneInfos("layer_02/Automatic_Override/Flatten", Color.yellow) },
            { OverrideType.SubtractHeight,          new OverrideZoneInfos("layer_02/Automatic_Override/Subtract", Color.yellow) },
            { OverrideType.AddHeight,               new OverrideZoneInfos("layer_02/Automatic_Override/Add", Color.yellow) },

            { OverrideType.KeepTerrace,             new OverrideZoneInfos("layer_02/Geometry/Keep_Terrace", Color.yellow) },
            { OverrideType.KeepSlope,               new OverrideZoneInfos("layer_02/Geometry/Keep_Slope", Color.yellow) },

            { OverrideType.AddBeach,                new OverrideZoneInfos("layer_03/Geometry/Beaches", Color.cyan) },
            { OverrideType.AddEscarpments,          new OverrideZoneInfos("layer_03/Geometry/Escarpments", Color.cyan) },
            { OverrideType.AddStillWaterBodies,     new OverrideZoneInfos("layer_03/Geometry/Still_Waters", Color.cyan) },

            { OverrideType.DenyRoadTerraformBridge, new OverrideZoneInfos("layer_05/Automatic_Override/Bridges", Color.gray) },
            { OverrideType.DenyRoadTerraformTunnel, new OverrideZoneInfos("layer_05/Automatic_Override/Tunnels", Color.gray) },
            { OverrideType.FitTerrainToTunnel,      new OverrideZoneInfos("layer_05/Geometry/Tunnel_Meshes", Color.gray) },
            { OverrideType.FlattenHeightPostRoads,  new OverrideZoneInfos("layer_05/Automatic_Override/Flatten", Color.gray) },

            { OverrideType.SpawnVillage,            new OverrideZoneInfos("layer_07/Geometry/Villages", Color.red) },
            { OverrideType.RemoveBuildings,         new OverrideZoneInfos("layer_07/Automatic_Override/Remove", Color.red) },

            { OverrideType.RemoveCliffs,            new OverrideZoneInfos("layer_09/Automatic_Override/Remove", Color.white) },

            { OverrideType.CreateAvailableMask,     new OverrideZoneInfos("layer_12/Geometry/CustomMasks", Color.green) },
            { OverrideType.ForceTerrainBiome,       new OverrideZoneInfos("layer_12/Automatic_Override/Microbiome", Color.green) },
            { OverrideType.ForceTerrainMaterial,    new OverrideZoneInfos("layer_12/Automatic_Override/Splatmap", Color.green) },
            { OverrideType.CreateField,             new OverrideZoneInfos("layer_12/Geometry/Fields", Color.green) },

            { OverrideType.RemoveVegetation,        new OverrideZoneInfos("layer_13/Automatic_Override/Remove", Color.green) },

            { OverrideType.AddClutterLibrary,       new OverrideZoneInfos("layer_14/Automatic_Override/Add", Color.green) },
            { OverrideType.RemoveClutter,           new OverrideZoneInfos("layer_14/Automatic_Override/Remove", Color.green) },

            { OverrideType.ForceTerrainColor,       new OverrideZoneInfos("layer_16/Automatic_Override/Set", Color.green) },

            { OverrideType.AddCliff,                new OverrideZoneInfos("layer_09/Automatic_Override/Add", Color.red) },
            { OverrideType.CreateHoles,             new OverrideZoneInfos("layer_05/Automatic_Override/Holes", Color.white) },
            { OverrideType.ReduceVegetation,        new OverrideZoneInfos("layer_13/Automatic_Override/Reduce", Color.green) },
            { OverrideType.UseRoadPreset,           new OverrideZoneInfos("layer_05/Automatic_Override/Preset", Color.gray) },
            { OverrideType.RemoveCliffsVegetation,  new OverrideZoneInfos("layer_09/Automatic_Override/Remove_Veget", Color.white) },
        };

        [SerializeField]
        private OverrideType _type;

        /// <summary>
        /// Shared by all child renderers, so one colour change shows on every child.
        /// </summary>
        [SerializeField]
        private Material _sharedMaterial;

        //MICROBIOME PARAMETERS
        [SerializeField]
        private MicroBiome _terrainBiome;
        [SerializeField]
        private MicroBiome _fieldBiome; 

        //REDUCE VEGETATION PARAMETERS
        [SerializeField]
        private int _reduceVegetationRatio = 50;

        //CLUTTER LIBRARY PARAMETERS
        [SerializeField]
        private ClutterAssetLibrary _clutterAsset;

        //ROADS PRESETS PARAMETERS
        [SerializeField]
        private RoadPresetsMetaLibrary _roadPresets;

        #endregion

        #region Routines

        /// <summary>
        /// Example: terrain "Desert", type AddBeach and object "Beach_01" give &lt;project
        /// root&gt;/…/Terrains/Desert/layer_03/Geometry/Beaches/Beach_01.fbx.
        /// </summary>
        public string GetExportPath(string terrainName)
        {
            // With every enum value in the table, this only triggers for a value outside the enum,
            // such as a cast integer; callers then get an empty string.
            if (!OVERRIDE_INFO.ContainsKey(_type))
            {
                IDrasarioLogger.LogError<ToolsTags.WorldBuilderTag>($"There is a missing path for the type {_type}");
                return "";
            }


            // Application.dataPath is the Assets folder, so its parent directory is the project
            // root.
            return Path.Combine(Path.GetDirectoryName(Application.dataPath),"Houdini/Data/Source/Terrains", terrainName, OVERRIDE_INFO[_type].Path, $"{gameObject.name}.fbx");
        }

        /// <summary>
        /// Builds one folder path per table entry for a single terrain, without touching the file
        /// system.
        /// </summary>
        public static List<string> ListAllOverridesDirectory(string terrainName) 
        {
            List<string> allOverrideDirectories = new List<string>();

            foreach(OverrideZoneInfos overrideZoneInfo in OVERRIDE_INFO.Values) 
            {
                string newPath = Path.Combine(Path.GetDirectoryName(Application.dataPath), "Houdini/Data/Source/Terrains", terrainName, overrideZoneInfo.Path);
                allOverrideDirectories.Add(newPath);
            }

            return allOverrideDirectories;
        }

        public bool TryGetOverrideZoneParameterSuffix(out string suffix)
        {
            // Succeeds only when SplitInTwo yields exactly two parts; the second becomes the
            // suffix, otherwise suffix stays empty.
            string[] nameElements = name.SplitInTwo("_");
            suffix = "";

            if (nameElements.Length != 2)
                return false;

            suffix = nameElements[1];
            return true;
        }

        #endregion

        #region MonoBehaviour

        /// <summary>
        /// Newly parented children pick up the shared material at once.
        /// </summary>
        private void OnTransformChildrenChanged()
        {
            ApplySharedMaterialToChildren();
        }

        private void Awake()
        {
            InstanciateSharedMaterial();
            ApplySharedMaterialToChildren();
        }

        #endregion

        #region Routines

        private void InstanciateSharedMaterial()
        {
        } 

        public void ColorizeMaterial()
        {
            // An alpha of 0.5 makes the preview half-transparent.
            _sharedMaterial.color = OVERRIDE_INFO[_type].Color.SetAlpha(0.5f);
        }

        private void ApplySharedMaterialToChildren()
        {
            // Includes this object's own renderer and active descendants; inactive ones keep their
            // material.
            MeshRenderer[] renderers = transform.GetComponentsInChildren<MeshRenderer>();
            var arrayLength = renderers.Length;

            for (var i = 0; i < arrayLength; i++)
            {
                // Assigning sharedMaterial shares one Material instance rather than creating a
                // copy per renderer.
                renderers[i].sharedMaterial = _sharedMaterial;
            }
        }

        #endregion
    }
}
