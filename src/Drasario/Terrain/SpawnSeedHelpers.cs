/*
 * Static helpers that move Unity.Mathematics vectors and matrices one component at a time through
 * a BinaryReader, a BinaryWriter or the project's ISerializer. Reads and writes use the same x, y,
 * z, w order, and matrices go column by column, so a value written with WriteMatrix reads back
 * with ReadMatrix. The serializer variants give each component its own key built from the given
 * name.
 */
using UnityEngine;
using System;
using Unity.Mathematics;
using System.IO;
using Drasario.Serialization;
using BinaryWriter = System.IO.BinaryWriter;

namespace Drasario.Terrain
{
    public static class SpawnSeedHelpers
    {
        /// <summary>
        /// Each float takes four bytes, so a float2 uses 8 bytes, a float3 12 and a float4 16.
        /// </summary>
        public static void ReadFloat2(BinaryReader binaryReader, ref float2 value)
        {
            value.x = binaryReader.ReadSingle();
            value.y = binaryReader.ReadSingle();
        }

        public static void ReadFloat3(BinaryReader binaryReader, ref float3 value)
        {
            value.x = binaryReader.ReadSingle();
            value.y = binaryReader.ReadSingle();
            value.z = binaryReader.ReadSingle();
        }

        public static void ReadFloat4(BinaryReader binaryReader, ref float4 value)
        {
            value.x = binaryReader.ReadSingle();
            value.y = binaryReader.ReadSingle();
            value.z = binaryReader.ReadSingle();
            value.w = binaryReader.ReadSingle();
        }

        public static void ReadMatrix(BinaryReader binaryReader, ref float4x4 value)
        {
            // float4x4 indexing returns a column by ref, so each call fills one column in place:
            // 16 floats or 64 bytes, in column order c0 to c3.
            ReadFloat4(binaryReader, ref value[0]);
            ReadFloat4(binaryReader, ref value[1]);
            ReadFloat4(binaryReader, ref value[2]);
            ReadFloat4(binaryReader, ref value[3]);
        }

        //-------------------------------------------------------------------------------------------

        public static void WriteFloat2(BinaryWriter binaryWriter, in float2 value)
        {
            binaryWriter.Write(value.x);
            binaryWriter.Write(value.y);
        }

        public static void WriteFloat3(BinaryWriter binaryWriter, in float3 value)
        {
            binaryWriter.Write(value.x);
            binaryWriter.Write(value.y);
            binaryWriter.Write(value.z);
        }

        public static void WriteFloat4(BinaryWriter binaryWriter, in float4 value)
        {
            binaryWriter.Write(value.x);
            binaryWriter.Write(value.y);
            binaryWriter.Write(value.z);
            binaryWriter.Write(value.w);
        }

        public static void WriteMatrix(BinaryWriter binaryWriter, in float4x4 value)
        {
            // Writes columns in the same order ReadMatrix reads them.
            WriteFloat4(binaryWriter, value[0]);
            WriteFloat4(binaryWriter, value[1]);
            WriteFloat4(binaryWriter, value[2]);
            WriteFloat4(binaryWriter, value[3]);
        }


        /// <summary>
        /// Keys are the name plus a component suffix: for example, the name "pos" gives "pos.x" and
        /// "pos.y".
        /// </summary>
        public static void SerializeFloat2(ISerializer serializer, ref float2 value, string name)
        {
            serializer.Serialize(ref value.x, name + ".x");
            serializer.Serialize(ref value.y, name + ".y");
        }

        public static void SerializeFloat3(ISerializer serializer, ref float3 value, string name)
        {
            serializer.Serialize(ref value.x, name + ".x");
            serializer.Serialize(ref value.y, name + ".y");
            serializer.Serialize(ref value.z, name + ".z");
        }

        public static void SerializeFloat4(ISerializer serializer, ref float4 value, string name)
        {
            serializer.Serialize(ref value.x, name + ".x");
            serializer.Serialize(ref value.y, name + ".y");
            serializer.Serialize(ref value.z, name + ".z");
            serializer.Serialize(ref value.w, name + ".w");
        }

        public static void SerializeMatrix(ISerializer serializer, ref float4x4 value, string name)
        {
            // Matrix keys nest column and component, for example "m.c2.w" for the last component
            // of the third column.
            SerializeFloat4(serializer, ref value[0], name + ".c0");
            SerializeFloat4(serializer, ref value[1], name + ".c1");
            SerializeFloat4(serializer, ref value[2], name + ".c2");
            SerializeFloat4(serializer, ref value[3], name + ".c3");
        }

        /// <summary>
        /// Stores the enum by member name, not by number. On write, the current value's name is
        /// stored. On read, the stored name replaces it and Enum.Parse turns it back into a value;
        /// a name that is not a member of T makes Enum.Parse throw.
        /// </summary>
        public static void SerializeEnum<T>(ISerializer serializer, ref T enumValue, string name) where T : Enum
        {
            string enumKey = Enum.GetName(typeof(T), enumValue);
            serializer.Serialize(ref enumKey, name);
            enumValue = (T)Enum.Parse(typeof(T), enumKey);
        }
    }
}
