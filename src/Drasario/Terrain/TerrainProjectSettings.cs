/*
 * Declares an empty project settings asset with singleton access to itself.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Terrain
{
    public class TerrainProjectSettings : SingletonScriptableObject<TerrainProjectSettings>
    {

    }
}
