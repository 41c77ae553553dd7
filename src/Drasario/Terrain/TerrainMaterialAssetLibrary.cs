/*
 * Asset library of TerrainMaterialScriptableObject elements, read and written as one object list
 * named "Materials".
 */
using Drasario.Serialization;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Terrain
{
    [CreateAssetMenu(fileName = "TerrainMaterialAssetLibrary", menuName = "Drasario/Terrain/Material asset library", order = 0)]
    public class TerrainMaterialAssetLibrary : SerializableAssetLibrary<TerrainMaterialScriptableObject>
    {
        TerrainMaterialsBigfile _materialsBigFile;

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // On read, a new empty list is put in place first, so reading starts from an empty
            // list. The list goes through a local because a property cannot be passed by ref, and
            // it is assigned back afterwards.
            if (serializer.IsReading())
            {
                SerializableElements = new System.Collections.Generic.List<TerrainMaterialScriptableObject>();
            }
            var elements = SerializableElements;
            serializer.SerializeObjects(ref elements, GetName());
            SerializableElements = elements;
        }

        public override void Reset()
        {

        }

        public override string GetName()
        {
            return "Materials";
        }

        public void IgnoreAtlasPlacementInJSON()
        {
        }
    }
}
