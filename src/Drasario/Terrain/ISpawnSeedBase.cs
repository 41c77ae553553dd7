/*
 * Base type for spawn seeds; its serializer, cooked-load and world-offset hooks do nothing, so
 * each subclass overrides only what it stores.
 */
using Drasario.Common;
using Drasario.Serialization;
using System.IO;
using UnityEngine;

namespace Drasario.Terrain
{
    public class ISpawnSeedBase : ISerializable
    {
        public const byte GUID_CHAR_ARRAY_SIZE = 32;

        public ISpawnSeedBase()
        {
        }
        public virtual void OffsetPositionFromLocalToWorld(Vector3 tileCenterWorldPos) { }
        public virtual void Serialize(ISerializer serializer, byte parentDataVersion = 0) { }

        public virtual void LoadCookOutputData(BinaryReader binaryReader, byte version) { }
    }
}
