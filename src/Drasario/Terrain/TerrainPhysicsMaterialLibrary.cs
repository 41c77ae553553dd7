/*
 * Declares an empty, serializable ScriptableObject asset type with no members.
 */
using UnityEngine;

using Drasario.Common;

namespace Drasario.Terrain
{
    [System.Serializable, UseVisualElements]
    public class TerrainPhysicsMaterialLibrary : ScriptableObject
    {
    }
}
