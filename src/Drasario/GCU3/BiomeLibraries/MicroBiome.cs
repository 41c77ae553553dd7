/*
 * ScriptableObject holding a micro biome's unique id, terrain big-file names, terrain material
 * GUIDs and two kinds of prefab spawn libraries. Awake requests an id asynchronously until one has
 * been stored. Serialize flattens the materials and libraries into a SerializedMicroBiome written
 * under the asset's name. GenerateJSON writes a list of these objects into one indented JSON file
 * through JsonEncoder, and GetLibraryFieldNameOfType returns the backing field name for a library
 * type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Serialization;
using Drasario.Terrain;
using UnityEngine;

namespace Drasario.GCU3.BiomeLibraries
{
[Serializable]
public class MicroBiome : ScriptableObject, IUnique, ISerializable
{
    public UniqueId UniqueId => _uniqueId;
    /// <summary>
    /// Both constants equal the names of serialized fields below and have to change together with
    /// those fields.
    /// </summary>
    public const string MATERIAL_LIST_NAME = "_terrainMaterialGUIDs";
    public const string BIGFILES_LIST_SERIALIZED_NAME = "_terrainBigFileNamesList";
    
    /// <summary>
    /// Starts as NeedsRegistration and is replaced only when GenerateUniqueIdAsync receives an id
    /// that is neither Invalid nor NeedsRegistration; _uniqueIdGenerated then stops Awake from
    /// asking again.
    /// </summary>
    [SerializeField] private UniqueId _uniqueId = UniqueId.NeedsRegistration;
    [SerializeField] private bool _uniqueIdGenerated;
    [SerializeField] private string _terrainBigFileName;
    [SerializeField] private List<string> _terrainBigFileNamesList = new();
    [SerializeField] private List<SelectableGUID> _terrainMaterialGUIDs = new();
    [SerializeField] private List<PrefabSpawnAssetLibrary> _instancedPrefabSpawnAssetLibraries = new();
    [SerializeField] private List<ClutterAssetLibrary> _clutterAssetLibraries = new();

    public List<SelectableGUID> TerrainMaterialGUIDs => _terrainMaterialGUIDs;
    public List<PrefabSpawnAssetLibrary> InstancedPrefabSpawnAssetLibraries => _instancedPrefabSpawnAssetLibraries;
    public List<ClutterAssetLibrary> ClutterAssetLibraries => _clutterAssetLibraries;
    
    /// <summary>
    /// Builds a new list on every read, instanced libraries first and clutter libraries after.
    /// AddRange accepts the clutter list because ClutterAssetLibrary derives from
    /// PrefabSpawnAssetLibrary. Changing the returned list leaves both fields untouched.
    /// </summary>
    public List<PrefabSpawnAssetLibrary> SpawnLibraries 
    {
        get
        {
            var temp = new List<PrefabSpawnAssetLibrary>(_instancedPrefabSpawnAssetLibraries);
            temp.AddRange(_clutterAssetLibraries);
            return temp;
        }
    }

    /// <summary>
    /// Wraps the live list, so later additions show through the wrapper, but callers cannot add or
    /// remove entries.
    /// </summary>
    public ReadOnlyCollection<string> TerrainBigFileNamesList =>
        new ReadOnlyCollection<string>(_terrainBigFileNamesList);

    /// <summary>
    /// The returned task is not awaited, so Awake finishes before the id arrives and _uniqueId can
    /// still read NeedsRegistration for a while.
    /// </summary>
    private void Awake()
    {
        if (!_uniqueIdGenerated)
        {
            GenerateUniqueIdAsync();
        }
    }

    /// <summary>
    /// Keeps the list free of duplicates with a linear Contains check, which compares names
    /// case-sensitively.
    /// </summary>
    public void AddTerrainBigFileName(string terrainBigFileName)
    {
        if (!_terrainBigFileNamesList.Contains(terrainBigFileName))
        {
            _terrainBigFileNamesList.Add(terrainBigFileName);
        }
    }

    /// <summary>
    /// Materials become label/value pairs all labelled guid, and libraries are grouped by their
    /// concrete type name. The result is written as one object keyed by the asset's name.
    /// </summary>
    public virtual void Serialize(ISerializer serializer, byte parentDataVersion = 0)
    {
        CreateSerializableMaterialsList(out var serializedMaterials);
        CreateSerializableLibraryList(out var serializedPropsDictionary, SpawnLibraries);

        var microBiome = new SerializedMicroBiome(_uniqueId, serializedMaterials, serializedPropsDictionary);
        serializer.SerializeObject(ref microBiome, name);
    }

    private void CreateSerializableMaterialsList(out List<SerializableStructure> serializedMaterials)
    {
        serializedMaterials = new List<SerializableStructure>();
        var materialListCount = _terrainMaterialGUIDs.Count;
        for(int materialIndex = 0; materialIndex < materialListCount; materialIndex++)
        {
            serializedMaterials.Add(new SerializableStructure("guid", _terrainMaterialGUIDs[materialIndex].GUIDstring));
        }
    }
    
    /// <summary>
    /// Groups library asset names by runtime type name. For example, clutter libraries A and B plus
    /// a prefab spawn library C give {ClutterAssetLibrary: [A, B], PrefabSpawnAssetLibrary: [C]}. A
    /// null entry is logged and skipped, and a null list yields an empty dictionary.
    /// </summary>
    private void CreateSerializableLibraryList<T>(out Dictionary<string, List<string>> serializedPropsDictionary, List<T> libraries) where T : PrefabSpawnAssetLibrary
    {
        serializedPropsDictionary = new Dictionary<string, List<string>>();
        if (libraries == null)
        {
            return;
        }
        foreach(var library in libraries)
        {
            if (library == null)
            {
                IDrasarioLogger.LogWarning<MicroBiomeLoggerTag>("MicroBiome", "An item is empty in microbiome: " + name);
                continue;
            }
            
            // Type name without its namespace; SerializedAssetLibraries shortens it further when
            // writing.
            var propsType = library.GetType().Name;
            if (serializedPropsDictionary.TryGetValue(propsType, out var values))
            {
                values.Add(library.name);
            }
            else
            {
                serializedPropsDictionary.Add(propsType, new List<string>{library.name});
            }
        }
    }

    /// <summary>
    /// When the service returns Invalid or NeedsRegistration, the id and the flag stay unchanged,
    /// so the next Awake tries again.
    /// </summary>
    public async Task GenerateUniqueIdAsync()
    {
        var uid = await UniqueId.RequestUniqueId();

        if (uid == UniqueId.Invalid || uid == UniqueId.NeedsRegistration)
        {
            return;
        }

        _uniqueId = uid;
        _uniqueIdGenerated = true;
    }

    public override string ToString()
    {
        return _uniqueId.ToString();
    }

    /// <summary>
    /// Creates the folder if needed, then overwrites any file at folderPath/fileName. The encoder
    /// calls run in the order open, begin root, serialize, end root, close, and only then is the
    /// text read with ToString.
    /// </summary>
    public static void GenerateJSON(List<MicroBiome> microBiomes, string folderPath, string fileName)
    {
        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }
        var path = Path.Combine(folderPath, fileName);

        var encoder = new JsonEncoder()
        {
            WithIndent = true
        };
        encoder.Open();
        encoder.BeginRootObject();
        encoder.SerializeObjects(ref microBiomes, "MicroBiomes");
        encoder.EndRootObject();
        encoder.Close();
        
        var jsonString = encoder.ToString();
        File.WriteAllText(path, jsonString);
        IDrasarioLogger.Log<MicroBiomeLoggerTag>("Terrain material", "Export Complete: JSON file saved at " + Path.GetFullPath(path));
    }

    /// <summary>
    /// Compares exact types, so a subclass of either library type, or any other type, yields an
    /// empty string.
    /// </summary>
    public static string GetLibraryFieldNameOfType<T>()
    {
        if (typeof(T) == typeof(ClutterAssetLibrary))
        {
            return "_clutterAssetLibraries";
        }

        if (typeof(T) == typeof(PrefabSpawnAssetLibrary))
        {
            return "_instancedPrefabSpawnAssetLibraries";
        }
        
        return string.Empty;
    }
}
}
