/*
 * Spawn seed for a prefab placement: a prefab GUID plus a position, rotation and scale.
 * Serialization covers both fields, cooked loading reads only the transform, and
 * OffsetPositionFromLocalToWorld shifts the position from tile space into world space.
 */
using UnityEngine;

using System.IO;
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Terrain
{
    public class PrefabInstanceSpawnSeed : ISpawnSeedBase
    {
        DrasarioGUID _prefabGuid;

        public TransformData TransformData { get => _transformData; set { _transformData = value; } }

        public DrasarioGUID PrefabGUID { get => _prefabGuid; set { _prefabGuid = value; } }

        private TransformData _transformData = new TransformData();

        public PrefabInstanceSpawnSeed()
        {
            _transformData = new TransformData();
        }

        /// <summary>
        /// Only the TransformData reference is copied, so both seeds share one object, and an
        /// offset applied to one shows in the other.
        /// </summary>
        public PrefabInstanceSpawnSeed(PrefabInstanceSpawnSeed copy)
        {
            _prefabGuid = copy.PrefabGUID;
            _transformData = copy._transformData;
        }
        //----------------------------------------------------------------------------------------------------------
        public override void OffsetPositionFromLocalToWorld(Vector3 tileCenterWorldPos)
        {
            //For Prefabs the offset is stored in the Position (_prefab_transform_data[].pos)
            _transformData.Pos += tileCenterWorldPos;
        }

        /// <summary>
        /// Cooked data holds only the transform; the prefab GUID keeps whatever value it had.
        /// </summary>
        public override void LoadCookOutputData(BinaryReader binaryReader, byte version)
        {
            base.LoadCookOutputData(binaryReader, version);

            _transformData.LoadData(binaryReader, version);
        }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            // GUID goes before the transform, and reading expects the same order.
            _prefabGuid.Serialize(serializer);
            _transformData.Serialize(serializer);
        }
    }
}
