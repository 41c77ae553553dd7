// Stand-in for Unity's AI Navigation package (Unity.AI.Navigation.NavMeshSurface): not the package; nothing is baked,
// a surface holds the NavMeshData it was given.
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public class NavMeshSurface : MonoBehaviour
    {
        public NavMeshData navMeshData { get; set; }
    }
}
