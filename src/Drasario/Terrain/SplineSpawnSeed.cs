/*
 * Spawn seed holding a GUID and six float3 values, p0 to p5, handled in the same order by cooked
 * loading and by the serializer. Equality compares the GUID and the offset of each value from p0,
 * so two seeds that differ only by a common translation count as equal.
 */
using System;
using UnityEngine;
using System.IO;
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Terrain
{
    public class SplineSpawnSeed : ISpawnSeedBase, IEquatable<SplineSpawnSeed>
    {
        public DrasarioGUID guid;
        public Unity.Mathematics.float3 p0;
        public Unity.Mathematics.float3 p1;
        public Unity.Mathematics.float3 p2;
        public Unity.Mathematics.float3 p3;
        public Unity.Mathematics.float3 p4;
        public Unity.Mathematics.float3 p5;

        //----------------------------------------------------------------------------------------------------------
        public override void LoadCookOutputData(BinaryReader binaryReader, byte version)
        {
            // Cooked layout is the GUID, then six float3 values of 12 bytes each, starting with
            // p0.
            DrasarioGUID.ReadBinary(binaryReader, ref guid);
            SpawnSeedHelpers.ReadFloat3(binaryReader, ref p0);
            SpawnSeedHelpers.ReadFloat3(binaryReader, ref p1);
            SpawnSeedHelpers.ReadFloat3(binaryReader, ref p2);
            SpawnSeedHelpers.ReadFloat3(binaryReader, ref p3);
            SpawnSeedHelpers.ReadFloat3(binaryReader, ref p4);
            SpawnSeedHelpers.ReadFloat3(binaryReader, ref p5);
        }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            guid.Serialize(serializer);
            // Keys come from the field names, for example p0.x, p0.y and p0.z.
            SpawnSeedHelpers.SerializeFloat3(serializer, ref p0, nameof(p0));
            SpawnSeedHelpers.SerializeFloat3(serializer, ref p1, nameof(p1));
            SpawnSeedHelpers.SerializeFloat3(serializer, ref p2, nameof(p2));
            SpawnSeedHelpers.SerializeFloat3(serializer, ref p3, nameof(p3));
            SpawnSeedHelpers.SerializeFloat3(serializer, ref p4, nameof(p4));
            SpawnSeedHelpers.SerializeFloat3(serializer, ref p5, nameof(p5));
        }

        /// <summary>
        /// Compares offsets from p0, not absolute positions. For example, p0=(0,0,0) with
        /// p1=(1,0,0) and p0=(5,0,0) with p1=(6,0,0) both give the offset (1,0,0) and match.
        /// Components must match exactly, with no tolerance.
        /// </summary>
        public bool Equals(SplineSpawnSeed other)
        {
            if (guid.Equals(other.guid) == false) return false;
            if ((p1 - p0).Equals(other.p1 - other.p0) == false) return false;
            if ((p2 - p0).Equals(other.p2 - other.p0) == false) return false;
            if ((p3 - p0).Equals(other.p3 - other.p0) == false) return false;
            if ((p4 - p0).Equals(other.p4 - other.p0) == false) return false;
            if ((p5 - p0).Equals(other.p5 - other.p0) == false) return false;
            return true;
        }
    }
}
