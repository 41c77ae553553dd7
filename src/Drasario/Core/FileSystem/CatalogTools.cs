/*
 * Helpers that compare integer lists and read or write them in a count-prefixed binary layout,
 * where the count is always stored as a 16-bit value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

using Drasario.Serialization;
using BinaryWriter = Drasario.Serialization.BinaryWriter;

namespace Drasario.Core.FileSystem
{
    public static class CatalogTools
    {
        /// <summary>
        /// Order-sensitive: both lists must hold equal values at the same positions, and a null
        /// argument throws when its Count is read.
        /// </summary>
        public static bool EqualsIntList(List<int> list1, List<int> list2)
        {
            int c1 = list1.Count;
            int c2 = list2.Count;

            if (c1 != c2)
                return false;

            for (int i = 0; i < c1; i++)
                if (list1[i] != list2[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Appends to the given list without clearing it and reads the layout written by
        /// WriteInt16List.
        /// </summary>
        public static void ReadInt16List(SafeBinaryReader reader, List<int> list)
        {
            int c = reader.ReadInt16();
            for (int i = 0; i < c; i++)
                list.Add(reader.ReadInt16());
        }

        public static void WriteInt16List(BinaryWriter writer, List<int> list)
        {
            int c = list.Count;
            // The count must fit in a signed 16-bit integer for the reader to get it back, and in
            // this method each value must fit too.
            writer.Write((Int16)c);
            for (int i = 0; i < c; i++)
                writer.Write((Int16)list[i]);
        }

        public static void ReadInt32List(SafeBinaryReader reader, List<int> list)
        {
            int c = reader.ReadInt16();
            for (int i = 0; i < c; i++)
                list.Add(reader.ReadInt32());
        }

        public static void WriteInt32List(BinaryWriter writer, List<int> list)
        {
            int c = list.Count;
            // Only the count is narrowed to 16 bits; the values are written at full 32-bit width,
            // matching ReadInt32List.
            writer.Write((Int16)c);
            for (int i = 0; i < c; i++)
                writer.Write(list[i]);
        }
    }
}
