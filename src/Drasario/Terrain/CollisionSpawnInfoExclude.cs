/*
 * A MonoBehaviour component with no fields, methods or behaviour of its own.
 */
using UnityEngine;

namespace Drasario.Terrain
{
    public class CollisionSpawnInfoExclude : MonoBehaviour
    {
    }
}
