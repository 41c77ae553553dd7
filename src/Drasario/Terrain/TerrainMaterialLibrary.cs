/*
 * Library of TerrainMaterial elements that can be created from the Drasario asset menu. GetName
 * gives it the name "Materials", the same name the asset library uses.
 */
using Drasario.Serialization;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Terrain
{
    [CreateAssetMenu(fileName = "TerrainMaterialLibrary", menuName = "Drasario/Terrain/Material library", order = 0)]
    public class TerrainMaterialLibrary : SerializableLibrary<TerrainMaterial>
    {
        TerrainMaterialsBigfile _materialsBigFile;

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
