/*
 * Component on environment prefabs that exposes an inspector-assigned spawn point transform.
 */
using UnityEngine;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeEnvironmentGraphics : MonoBehaviour
    {
        [SerializeField] Transform _spawnTransform;
        public Transform SpawnTransform => _spawnTransform;
    }
}
