/*
 * Adds ISerializer overloads for Unity.Mathematics vectors and quaternions, which round-trip
 * through their UnityEngine equivalents, and for blob asset references. A blob is stored as two
 * byte-array entries, under the key plus a header suffix and a data suffix. Writing copies out the
 * live blob. Reading allocates a new persistent block holding a header followed by the data, and
 * points the reference at that data.
 */
using System;
using Drasario.Common;
using Drasario.Serialization;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.DOTS
{
    public static class SerializerExtension
    {
        static readonly string HEADER_SUFFIX = "_header";
        static readonly string DATA_SUFFIX = "_data";
        
        public static void Serialize(this ISerializer serializer, ref float3 value, string key)
        {
            // Converted both ways, so the same call writes the value or reads into it depending on
            // the serializer's direction.
            Vector3 vector3 = value;
            serializer.Serialize(ref vector3, key);
            value = vector3;
        }

        public static void Serialize(this ISerializer serializer, ref quaternion value, string key)
        {
            Quaternion quaternion = value;
            serializer.Serialize(ref quaternion, key);
            value = quaternion;
        }

        public static unsafe void Serialize<T>(this ISerializer serializer, ref BlobAssetReference<T> blobAssetReference, string key) where T : unmanaged
        {
            if (serializer.IsWriting())
            {
                // The header sits directly before the blob data that the reference points at.
                int length = blobAssetReference.m_data.Header->Length;
                BlobAssetHeader copyBlobAssetHeader = BlobAssetHeader.CreateForSerialize(
                    length,
                    blobAssetReference.m_data.Header->Hash
                );

                // Header bytes are a raw memory copy, so reading them back needs the same
                // BlobAssetHeader layout.
                byte[] headerArray = new byte[sizeof(BlobAssetHeader)];
                fixed (byte* headerPtr = headerArray)
                {
                    UnsafeUtility.MemCpy(headerPtr, &copyBlobAssetHeader, sizeof(BlobAssetHeader));
                }
                // For example, key "mesh" gives the entries "mesh_header" and "mesh_data".
                serializer.Serialize(ref headerArray, key + HEADER_SUFFIX);
                
                byte[] dataArray = new byte[length];
                fixed (byte* dataPtr = dataArray)
                {
                    UnsafeUtility.MemCpy(dataPtr, blobAssetReference.m_data.Header + 1, length);
                }
                serializer.Serialize(ref dataArray, key + DATA_SUFFIX);
            }
            else
            {
                // Reading requires an unset reference; a created one is left as is after logging.
                if (blobAssetReference.IsCreated)
                {
                    IDrasarioLogger.LogError<DOTSRuntimeTags.BlobAssetsTag>("On serialization reading, blob asset reference shall not be created");
                }
                else
                {
                    // Preallocated to header size; the serializer may replace the array, hence the
                    // length check below.
                    byte[] headerArray = new byte[sizeof(BlobAssetHeader)];
                    serializer.Serialize(ref headerArray, key + HEADER_SUFFIX);
                    if (headerArray == null || headerArray.Length < sizeof(BlobAssetHeader))
                    {
                        IDrasarioLogger.LogError<DOTSRuntimeTags.BlobAssetsTag>("On serialization reading, blob asset header is incomplete");
                        return;
                    }
                
                    BlobAssetHeader header;
    
                    fixed (byte* headerPtr = headerArray)
                    {
                        UnsafeUtility.MemCpy(&header, headerPtr, sizeof(BlobAssetHeader));
                    }

                    byte[] dataArray = default;
                    serializer.Serialize(ref dataArray, key + DATA_SUFFIX);
                    // Extra trailing bytes are accepted; only header.Length bytes are copied.
                    if (header.Length < 0 || dataArray == null || dataArray.Length < header.Length)
                    {
                        IDrasarioLogger.LogError<DOTSRuntimeTags.BlobAssetsTag>("On serialization reading, blob asset data length does not match its header");
                        return;
                    }

                    // Header and data share one 16-byte-aligned block; the Persistent allocator
                    // recorded below matches this allocation.
                    byte* blobAssetPtr = (byte*)Memory.Unmanaged.Allocate(sizeof(BlobAssetHeader) + header.Length, 16, Allocator.Persistent);
                
                    fixed (byte* dataPtr = dataArray)
                    {
                        UnsafeUtility.MemCpy(blobAssetPtr + sizeof(BlobAssetHeader), dataPtr, header.Length);
                    }
                
                    BlobAssetHeader* outputHeader = (BlobAssetHeader*)blobAssetPtr;
                    outputHeader->Allocator = Allocator.Persistent;
                    outputHeader->Length = header.Length;
                    // ValidationPtr is set to the data address that the reference will hold.
                    outputHeader->ValidationPtr = blobAssetPtr + sizeof(BlobAssetHeader);
                    outputHeader->Hash = header.Hash;
                
                    // Clears the whole union before setting the pointer. The reference points past
                    // the header, mirroring the layout the writer read from.
                    blobAssetReference.m_data.m_Align8Union = 0;
                    blobAssetReference.m_data.m_Ptr = blobAssetPtr + sizeof(BlobAssetHeader);
                }
            }
        }
    }
}
