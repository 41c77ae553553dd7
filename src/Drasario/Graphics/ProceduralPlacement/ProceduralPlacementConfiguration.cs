using Drasario.Graphics.Quality;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.ProceduralPlacement
{
    /// <summary>
    /// Configuration for procedural placement on a terrain/mesh.
    /// </summary>
    [CreateAssetMenu(fileName = "ProceduralPlacementConfiguration", menuName = "Drasario/Graphics/ProceduralPlacement/ProceduralPlacementConfiguration", order = 0)]
    public class ProceduralPlacementConfiguration : ScriptableObject
    {
        /// <summary>
        /// Gameobject big file containing the procedural placement data
        /// </summary>
        public ProceduralPlacementBigFile bigFile;
    }
}
