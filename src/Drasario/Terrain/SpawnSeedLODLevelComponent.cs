/*
 * Unity component holding one serialized unsigned LOD level value, exposed through AppearLODLevel.
 */
using System;
using UnityEngine;

namespace Drasario.Terrain
{
    [Serializable]
    public class SpawnSeedLODLevelComponent : MonoBehaviour
    {
        [SerializeField]
        private UInt32 _appearLODLevel;
        public UInt32 AppearLODLevel
        {
            get => _appearLODLevel;
            set => _appearLODLevel = value;
        }
    }
}
