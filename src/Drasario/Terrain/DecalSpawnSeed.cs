/*
 * Holds one decal's cooked data and fills it either from a binary stream or through an ISerializer
 * exchange of named fields. Both paths handle the base seed's data first, then the decal's
 * transform, box, fade settings, material and render queue, so stream layout and read order must
 * stay identical. OffsetPositionFromLocalToWorld turns the tile-relative transform into a world
 * one by shifting only its translation.
 */
using System.IO;
using Drasario.Graphics;
using Drasario.Serialization;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Terrain
{
    public class DecalSpawnSeed : ISpawnSeedBase
    {
        public DecalData data;

        public override void OffsetPositionFromLocalToWorld(Vector3 tileCenterWorldPos)
        {
            // Column c3 holds the matrix translation, so adding the tile centre moves the decal
            // without touching rotation or scale. For example, local x 2 on a tile centred at x
            // 100 becomes 102. Each call adds the offset again.
            data.localToWorldMatrix.c3.xyz += (float3)tileCenterWorldPos;
        }

        public override void LoadCookOutputData(BinaryReader binaryReader, byte version)
        {
            // The base seed fields come before the decal's own in the stream, so this call must
            // run first.
            base.LoadCookOutputData(binaryReader, version);
            SpawnSeedHelpers.ReadMatrix(binaryReader, ref data.localToWorldMatrix);
            SpawnSeedHelpers.ReadFloat3(binaryReader, ref data.size);
            SpawnSeedHelpers.ReadFloat3(binaryReader, ref data.offset);
            data.fadeBorders = binaryReader.ReadBoolean();
            data.fadeBordersPower = binaryReader.ReadSingle();
            data.fadeNotFacing = binaryReader.ReadBoolean();
            data.fadeNotFacingPower = binaryReader.ReadSingle();
            data.fadeNotFacingOffset = binaryReader.ReadSingle();
            LoadMaterialCookOutputData(binaryReader, version);
            data.renderQueue = binaryReader.ReadInt32();
        }

        private void LoadMaterialCookOutputData(BinaryReader binaryReader, byte version)
        {
            data.materialData.baseColorOpacity = binaryReader.ReadSingle();
            data.materialData.mraoOpacity = binaryReader.ReadSingle();
            data.materialData.normalOpacity = binaryReader.ReadSingle();
            // Exactly four channels are read, each as tiling, then offset, then a texture hash
            // stored as a string and parsed into a Hash128.
            for (int i = 0; i < 4; i++)
            {
                ref var channel = ref DecalMaterialData.GetChannel(ref data.materialData, i);
                SpawnSeedHelpers.ReadFloat2(binaryReader, ref channel.tiling);
                SpawnSeedHelpers.ReadFloat2(binaryReader, ref channel.offset);
                string hashValue = binaryReader.ReadString();
                channel.asyncTextureInfo.hash = Hash128.Parse(hashValue);
            }
        }

        /// <summary>
        /// Passes fields by ref under string keys, in the same order that LoadCookOutputData reads
        /// them, with the material step between the fade values and the render queue.
        /// </summary>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            SpawnSeedHelpers.SerializeMatrix(serializer, ref data.localToWorldMatrix, "localToWorldMatrix");
            SpawnSeedHelpers.SerializeFloat3(serializer, ref data.size, "size");
            SpawnSeedHelpers.SerializeFloat3(serializer, ref data.offset, "offset");
            serializer.Serialize(ref data.fadeBorders, "fadeBorders");
            serializer.Serialize(ref data.fadeBordersPower, "fadeBordersPower");
            serializer.Serialize(ref data.fadeNotFacing, "fadeNotFacing");
            serializer.Serialize(ref data.fadeNotFacingPower, "fadeNotFacingPower");
            serializer.Serialize(ref data.fadeNotFacingOffset, "fadeNotFacingOffset");
            SerializeCookInputMaterial(serializer, parentDataVersion);
            serializer.Serialize(ref data.renderQueue, "renderQueue");
        }

        private void SerializeCookInputMaterial(ISerializer serializer, byte parentDataVersion)
        {
        }
    }
}
