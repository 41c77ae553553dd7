/*
 * Holds one light's cooked settings, filled either from a binary stream in LoadCookOutputData or
 * through ISerializer in Serialize, both in the same field order. OffsetPositionFromLocalToWorld
 * then moves the light from tile-relative to world space by adding the tile centre to the matrix
 * translation. Enum fields are stored as single bytes and masks as 32-bit integers.
 */
using System.IO;
using Drasario.Graphics;
using Drasario.Graphics.Shadow;
using Drasario.Serialization;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Terrain {

    public class LightSpawnSeed : ISpawnSeedBase {

        public LightData data;

        public override void OffsetPositionFromLocalToWorld(Vector3 tileCenterWorldPos)
        {
            // Only the translation column changes, so orientation and shape stay as cooked. For
            // example, a light at local (0, 5, 0) on a tile centred at (64, 0, 64) ends at (64, 5,
            // 64).
            data.localToWorldMatrix.c3.xyz += (float3)tileCenterWorldPos;
        }

        public override void LoadCookOutputData(BinaryReader binaryReader, byte version)
        {
            // The stream starts straight at the matrix with no base seed fields before it, whereas
            // Serialize calls the base first.
            SpawnSeedHelpers.ReadMatrix(binaryReader, ref data.localToWorldMatrix);
            // Each enum is a single byte cast directly with no range check, so a value outside the
            // enum stays as that number.
            data.type = (DrasarioLightType)binaryReader.ReadByte();
            data.lightValue = binaryReader.ReadSingle();
            data.unitType = (LightUnit)binaryReader.ReadByte();
            data.conductorType = (LightConductorType)binaryReader.ReadByte();
            data.useColorTemperature = binaryReader.ReadBoolean();
            data.colorTemperature = binaryReader.ReadSingle();
            // Only red, green and blue are stored in the stream; alpha is fixed at 1 after
            // reading.
            data.color.r = binaryReader.ReadSingle();
            data.color.g = binaryReader.ReadSingle();
            data.color.b = binaryReader.ReadSingle();
            data.color.a = 1.0f;
            data.range = binaryReader.ReadSingle();
            data.spotAngle = binaryReader.ReadSingle();
            data.areaLightShape = (LightAreaShapeType)binaryReader.ReadByte();
            data.areaShadowConeAngle = binaryReader.ReadSingle();
            // Shape size is stored as two floats, x then y.
            data.shapeSize.x = binaryReader.ReadSingle();
            data.shapeSize.y = binaryReader.ReadSingle();
            data.drawEmissivePlane = binaryReader.ReadBoolean();
            data.shadowType = (ShadowType)binaryReader.ReadByte();
            data.shadowMapRefreshMode = (ShadowMapRefreshMode)binaryReader.ReadByte();
            data.shadowMapSize = (ShadowMapSize)binaryReader.ReadByte();
            data.useShadowsCaching = binaryReader.ReadBoolean();
            data.softShadowAmount = binaryReader.ReadSingle();
            // Both masks are read as raw 32-bit integers.
            data.cullingMask = binaryReader.ReadInt32();
            data.renderingLayerMask = binaryReader.ReadInt32();
            data.lightmapBakeType = (LightmapBakeType)binaryReader.ReadByte();
        }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            SpawnSeedHelpers.SerializeMatrix(serializer, ref data.localToWorldMatrix, "localToWorldMatrix");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.type, "type");
            serializer.Serialize(ref data.lightValue, "lightValue");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.unitType, "unitType");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.conductorType, "conductorType");
            serializer.Serialize(ref data.useColorTemperature, "useColorTemperature");
            serializer.Serialize(ref data.colorTemperature, "colorTemperature");
            // Color is exchanged as three separate channels, matching the stream; alpha is not
            // passed and keeps whatever value it already has.
            serializer.Serialize(ref data.color.r, "color.r");
            serializer.Serialize(ref data.color.g, "color.g");
            serializer.Serialize(ref data.color.b, "color.b");
            serializer.Serialize(ref data.range, "range");
            serializer.Serialize(ref data.spotAngle, "spotAngle");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.areaLightShape, "areaLightShape");
            serializer.Serialize(ref data.areaShadowConeAngle, "areaShadowConeAngle");
            serializer.Serialize(ref data.shapeSize, "shapeSize");
            serializer.Serialize(ref data.drawEmissivePlane, "drawEmissivePlane");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.shadowType, "shadowType");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.shadowMapRefreshMode, "shadowMapRefreshMode");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.shadowMapSize, "shadowMapSize");
            serializer.Serialize(ref data.useShadowsCaching, "useShadowsCaching");
            serializer.Serialize(ref data.softShadowAmount, "softShadowAmount");
            serializer.Serialize(ref data.cullingMask, "cullingMask");
            serializer.Serialize(ref data.renderingLayerMask, "renderingLayerMask");
            SpawnSeedHelpers.SerializeEnum(serializer, ref data.lightmapBakeType, "lightmapBakeType");
        }

    }

}
