/*
 * Converts fixed-size structs to and from raw bytes by passing them through unmanaged memory.
 * HasConstantSize gates the single-struct converters: a struct must have sequential layout and no
 * field that is an array, a string or a collection. The list and array helpers concatenate the
 * bytes of each element in order. ByteListToStructList reads them back at a fixed stride of one
 * struct size, so element order is preserved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Drasario.Core
{
    public static class MarshallingTools
    {
        public static string Identifier => "C.$uw{x6";

        /// <summary>
        /// If a struct includes an array, a string, or a type that has a list interface, then it doesn't have a constant size.
        /// </summary>
        public static bool HasConstantSize<t_type>(t_type str) where t_type : struct
        {
            // GetType on the struct gives its runtime type, which equals t_type. Explicit or auto
            // layout is rejected even when every field has a fixed size.
            bool layoutSequential = str.GetType().IsLayoutSequential;
            if (!layoutSequential)
            {
                return false;
            }

            // Both public and non-public instance fields are inspected.
            var typeFields = str.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            foreach (var field in typeFields)
            {
                Type checkedType = field.FieldType;
                // The interface lookups go by name, so any field type implementing IEnumerable or
                // ICollection, such as List<int>, marks the struct as variable size.
                if (checkedType.IsArray || checkedType == typeof(string) || checkedType.GetInterface("IEnumerable") != null || checkedType.GetInterface("ICollection") != null)
                {
                    return false;
                }
            }
                
            return true;
        }

        public static byte[] StructToByteArray<t_type>(t_type str) where t_type : struct
        {
            if (!HasConstantSize<t_type>(str))
            {
                throw new ArgumentException("Given structure has non constant size.");
            }
            
            // Marshal.SizeOf gives the unmanaged size, including padding. For example, an int plus
            // a byte marshals to 8 bytes with default packing, so the returned array is 8 long.
            int structSize = Marshal.SizeOf(str);
            byte[] byteArray = new byte[structSize];
            IntPtr ptr = Marshal.AllocHGlobal(structSize);
            
            // The third argument is false because the freshly allocated block holds no earlier
            // structure to clean up. The following copy overwrites the whole array.
            Marshal.StructureToPtr(str, ptr, false);
            Marshal.Copy(ptr, byteArray, 0, structSize);
            Marshal.FreeHGlobal(ptr);
            
            return byteArray;
        }

        public static t_type ByteArrayToStruct<t_type>(byte[] arr) where t_type : struct
        {
            // A default instance is built so its type and size can be checked before any bytes are
            // read.
            t_type str = new t_type();
                
            if (!HasConstantSize<t_type>(str))
            {
                throw new ArgumentException("Given structure has non constant size.");
            }
            
            int structSize = Marshal.SizeOf(str);
            IntPtr i = Marshal.AllocHGlobal(structSize);

            // Only the first structSize bytes of arr are read and any extra bytes are ignored. An
            // array shorter than structSize makes Marshal.Copy throw.
            Marshal.Copy(arr, 0, i, structSize);
            str = (t_type)Marshal.PtrToStructure(i, str.GetType());
            Marshal.FreeHGlobal(i);

            return str;
        }

        /// <summary>
        /// The output length is Count times the struct size, and an empty list gives an empty
        /// result. Any element that fails HasConstantSize makes the whole call throw.
        /// </summary>
        public static List<byte> StructListToByteList<t_type>(List<t_type> strList) where t_type : struct
        {
            List<byte> byteList = new List<byte>();
            
            for (int i = 0; i < strList.Count; i++)
            {
                byte[] structArray = StructToByteArray(strList[i]);
                byteList.AddRange(structArray);
            }
            
            return byteList;
        }

        public static List<byte> StructArrayToByteList<t_type>(t_type[] strArray) where t_type : struct
        {
            List<byte> byteList = new List<byte>();
            
            for (int i = 0; i < strArray.Length; i++)
            {
                byte[] structArray = StructToByteArray(strArray[i]);
                byteList.AddRange(structArray);
            }

            return byteList;
        }
        
        /// <summary>
        /// nbElements, not bytes.Count, sets how many structs are read. Element i starts at byte
        /// sizeOfStruct × i, so with 8-byte structs the third element comes from bytes 16 to 23.
        /// Asking for more elements than the bytes hold makes Marshal.Copy throw.
        /// </summary>
        public static List<t_type> ByteListToStructList<t_type>(List<byte> bytes, int nbElements) where t_type : struct
        {
            // The list is copied to an array once, because Marshal.Copy takes an array source.
            byte[] bytesArray = bytes.ToArray();
            List<t_type> strList = new List<t_type>();
            
            for (int i = 0; i < nbElements; i++)
            {
                t_type str = new t_type();
                int sizeOfStruct = Marshal.SizeOf(str);
                IntPtr i1 = Marshal.AllocHGlobal(sizeOfStruct);

                Marshal.Copy(bytesArray, sizeOfStruct * i, i1, sizeOfStruct);
                str = (t_type)Marshal.PtrToStructure(i1, str.GetType());
                Marshal.FreeHGlobal(i1);
            
                strList.Add(str);
            }
            
            return strList;
        }
    }
}
