/*
 * Holds one reflection probe's cooked settings plus the hash of its custom texture.
 * LoadCookOutputData reads the base seed fields, then the probe fields in LoadCookData, then the
 * hash string. Serialize passes the base fields and then the probe fields in that same order.
 * OffsetPositionFromLocalToWorld moves the probe into world space by adding the tile centre to the
 * translation of its local-to-world matrix.
 */
using System.IO;
using Drasario.Graphics;
using Drasario.Serialization;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Terrain
{
    public class ReflectionProbeSpawnSeed : ISpawnSeedBase
    {
        
        public ReflectionProbeData data;
        /// <summary>
        /// This is filled only from the cooked stream; Serialize does not pass it.
        /// </summary>
        public Hash128 customTextureHash;

        public override void OffsetPositionFromLocalToWorld(Vector3 tileCenterWorldPos)
        {
            // Only localToWorldMatrix is shifted, and localToBoxProjectionMatrix is left as
            // cooked. For example, a probe at local x 10 on a tile centred at x 256 ends at 266.
            data.localToWorldMatrix.c3.xyz += (float3)tileCenterWorldPos;
        }
        
        /// <summary>
        /// Reads the probe fields in a fixed order that must match the stream layout. Enums are
        /// single bytes cast with no range check, the binding name is a length-prefixed string, and
        /// the masks are 32-bit integers.
        /// </summary>
        private void LoadCookData(BinaryReader binaryReader, byte version)
        {
            SpawnSeedHelpers.ReadMatrix(binaryReader, ref data.localToWorldMatrix);
            data.generationMode = (ReflectionProbeGenerationMode)binaryReader.ReadByte();
            data.refreshMode = (ReflectionProbeRefreshMode)binaryReader.ReadByte();
            data.timeSlicingMode = (ReflectionProbeTimeSlicingMode)binaryReader.ReadByte();
            data.bindingMode = (ReflectionProbeBindingMode)binaryReader.ReadByte();
            data.customBindingName = binaryReader.ReadString();
            data.customIlluminance = binaryReader.ReadSingle();
            data.customRotation = binaryReader.ReadSingle();
            data.blendDistance = binaryReader.ReadSingle();
            SpawnSeedHelpers.ReadFloat3(binaryReader, ref data.center);
            SpawnSeedHelpers.ReadFloat3(binaryReader, ref data.size);
            data.isParallaxCorrected = binaryReader.ReadBoolean();
            SpawnSeedHelpers.ReadMatrix(binaryReader, ref data.localToBoxProjectionMatrix);
            data.resolution = (ReflectionProbeTextureResolution)binaryReader.ReadByte();
            data.clearFlags = (CameraClearFlags)binaryReader.ReadByte();
            // All four background color channels are stored, alpha included.
            data.backgroundColor.r = binaryReader.ReadSingle();
            data.backgroundColor.g = binaryReader.ReadSingle();
            data.backgroundColor.b = binaryReader.ReadSingle();
            data.backgroundColor.a = binaryReader.ReadSingle();
            data.cullingMask = binaryReader.ReadInt32();
            data.renderingLayerMask = binaryReader.ReadInt32();
            // The far clip plane comes before the near one, both in the stream and in Serialize.
            data.farClipPlane = binaryReader.ReadSingle();
            data.nearClipPlane = binaryReader.ReadSingle();
        }

        public override void LoadCookOutputData(BinaryReader binaryReader, byte version)
        {
            // Base seed fields come first in the stream, so this must run before LoadCookData.
            base.LoadCookOutputData(binaryReader, version);
            LoadCookData(binaryReader, version);
            string hashValue = binaryReader.ReadString();
            // The custom texture hash is the last value in the stream and is stored as text, then
            // parsed by Hash128.Parse.
            customTextureHash = Hash128.Parse(hashValue);
        }

        /// <summary>
        /// Exchanges the same fields under string keys, in the same order that LoadCookData reads
        /// them.
        /// </summary>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            SpawnSeedHelpers.SerializeMatrix(serializer, ref data.localToWorldMatrix, "localToWorldMatrix");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.generationMode, "generationMode");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.refreshMode, "refreshMode");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.timeSlicingMode, "timeSlicingMode");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.bindingMode, "bindingMode");
            serializer.Serialize(ref data.customBindingName, "customBindingName");
            serializer.Serialize(ref data.customIlluminance, "customIlluminance");
            serializer.Serialize(ref data.customRotation, "customRotation");
            serializer.Serialize(ref data.blendDistance, "blendDistance");
            SpawnSeedHelpers.SerializeFloat3(serializer, ref data.center, "center");
            SpawnSeedHelpers.SerializeFloat3(serializer, ref data.size, "size");
            serializer.Serialize(ref data.isParallaxCorrected, "isParallaxCorrected");
            SpawnSeedHelpers.SerializeMatrix(serializer, ref data.localToBoxProjectionMatrix, "localToBoxProjectionMatrix");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.resolution, "resolution");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.clearFlags, "clearFlags");
            serializer.Serialize(ref data.backgroundColor.r, "backgroundColor.r");
            serializer.Serialize(ref data.backgroundColor.g, "backgroundColor.g");
            serializer.Serialize(ref data.backgroundColor.b, "backgroundColor.b");
            serializer.Serialize(ref data.backgroundColor.a, "backgroundColor.a");
            serializer.Serialize(ref data.cullingMask, "cullingMask");
            serializer.Serialize(ref data.renderingLayerMask, "renderingLayerMask");
            serializer.Serialize(ref data.farClipPlane, "farClipPlane");
            serializer.Serialize(ref data.nearClipPlane, "nearClipPlane");
        }

    }

}
