/*
 * Holds cluster mesh cache metadata in two forms: an unmanaged struct with a GCHandle and raw
 * per-cluster pointers, and a managed struct with a string and arrays that can be serialized.
 * FromUnsafe copies the unmanaged form into fresh managed arrays without freeing anything, so the
 * unmanaged struct still owns its memory and needs its own Dispose. Serialize runs one routine for
 * both writing and reading, passing the hash, GUIDs and generator type through string forms and
 * parsing them back only when reading.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Serialization;
using Drasario.Serialization;
using Unity.Collections.LowLevel.Unsafe;
using UnityObject = UnityEngine.Object;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterMeshCacheDescriptionUnsafe
    {
        /// <summary>
        /// Shared by every instance; Dispose frees the pointers with whatever value this holds at
        /// that time, so it must match the allocator they were allocated with.
        /// </summary>
        public static Allocator Allocator = Allocator.Persistent;
        /// <summary>
        /// Handle whose Target is the source mesh path string; FromUnsafe reads it and Dispose
        /// frees it.
        /// </summary>
        public GCHandle sourceMeshPath;
        public Hash128 sourceMeshHash;
        public ClusterGeneratorType usedClusterGenerator;
        public AssetGUID vertexBufferDataGUID;
        public AssetGUID indexBufferDataGUID;
        public int vertexCount;
        public int clusterCount;

        /// <summary>
        /// FromUnsafe reads clusterCount elements from each of these pointers, so each must hold at
        /// least that many.
        /// </summary>
        public unsafe Vector3* osCenter;
        public unsafe int* materialIndices;
        public unsafe Vector3* osExtents;
        public unsafe int* clusterTriangleCount;

        /// <summary>
        /// Resets every field so a second Dispose skips the frees; sourceMeshPath is freed only
        /// when its handle is allocated.
        /// </summary>
        public static unsafe void Dispose(ref ClusterMeshCacheDescriptionUnsafe desc)
        {
            if(desc.sourceMeshPath.IsAllocated)
                desc.sourceMeshPath.Free();
            desc.sourceMeshPath = new GCHandle();
            desc.sourceMeshHash = new Hash128();
            desc.usedClusterGenerator = ClusterGeneratorType.Simple;
            desc.vertexBufferDataGUID = new AssetGUID();
            desc.indexBufferDataGUID = new AssetGUID();
            desc.vertexCount = 0;
            desc.clusterCount = 0;

            if(desc.materialIndices != null)
            {
                GraphicsUnsafeUtility.Free(desc.materialIndices, Allocator);
                desc.materialIndices = null;
            }
            if(desc.clusterTriangleCount != null)
            {
                GraphicsUnsafeUtility.Free(desc.clusterTriangleCount, Allocator);
                desc.clusterTriangleCount = null;
            }
            if(desc.osCenter != null)
            {
                GraphicsUnsafeUtility.Free(desc.osCenter, Allocator);
                desc.osCenter = null;
            }
            if(desc.osExtents != null)
            {
                GraphicsUnsafeUtility.Free(desc.osExtents, Allocator);
                desc.osExtents = null;
            }
        }
    }
    public struct ClusterMeshCacheDescription : ISerializable
    {
        public const byte CurrentVersion = 2;
        public string sourceMeshPath;
        public Hash128 sourceMeshHash;
        public ClusterGeneratorType usedClusterGenerator;
        public AssetGUID vertexBufferDataGUID;
        public AssetGUID indexBufferDataGUID;
        public int vertexCount;
        public int clusterCount;
        public Vector3[] osCenter;
        public int[] materialIndices;
        public Vector3[] osExtents;
        public int[] clusterTriangleCount;

        /// <summary>
        /// The same call sequence both writes and reads, so key names and order must stay identical
        /// in both directions. Before the calls, the string copies hold the current values; when
        /// reading, the serializer overwrites them and they are parsed back afterwards.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            string vertexBufferDataGUIDString = AssetGUID.ToString(vertexBufferDataGUID);
            string indexBufferDataGUIDString = AssetGUID.ToString(indexBufferDataGUID);
            string sourceMeshHashString = sourceMeshHash.ToString();
            string usedClusterGeneratorString = usedClusterGenerator.ToString();
            serializer.Serialize(ref sourceMeshPath, "SourceMeshPath");
            serializer.Serialize(ref sourceMeshHashString, "SourceMeshHash");
            serializer.Serialize(ref usedClusterGeneratorString, "ClusterGeneratorType");
            serializer.Serialize(ref vertexBufferDataGUIDString, "VertexBufferGUID");
            serializer.Serialize(ref indexBufferDataGUIDString, "IndexBufferGUID");
            serializer.Serialize(ref vertexCount, "VertexCount");
            serializer.Serialize(ref clusterCount, "ClusterCount");
            serializer.Serialize(ref materialIndices, "MaterialIndices");
            serializer.Serialize(ref clusterTriangleCount, "TriangleCount");
            serializer.Serialize(ref osCenter, "OsCenter");
            serializer.Serialize(ref osExtents, "OsExtents");
            if (serializer.IsReading())
            {
                vertexBufferDataGUID = AssetGUID.Create(vertexBufferDataGUIDString);
                indexBufferDataGUID = AssetGUID.Create(indexBufferDataGUIDString);
                sourceMeshHash = Hash128.Parse(sourceMeshHashString);
                // The returned bool is not checked; on a failed parse Enum.TryParse leaves the
                // field at the enum's default value.
                ClusterGeneratorType.TryParse(usedClusterGeneratorString, out usedClusterGenerator);
            }
        }

        /// <summary>
        /// Builds a managed copy. The path comes from the handle's Target, so the handle must be
        /// allocated, because GCHandle.Target throws otherwise. Example: with clusterCount 3, each
        /// int array gets 3 * 4 = 12 bytes and each Vector3 array 3 * 12 = 36 bytes.
        /// </summary>
        public static unsafe ClusterMeshCacheDescription FromUnsafe(in ClusterMeshCacheDescriptionUnsafe unsafeDesc)
        {
            ClusterMeshCacheDescription outMeshDesc = new ClusterMeshCacheDescription();

            GCHandle pinnedPathHandle = unsafeDesc.sourceMeshPath;
            outMeshDesc.sourceMeshPath = (string)pinnedPathHandle.Target;
            outMeshDesc.sourceMeshHash = unsafeDesc.sourceMeshHash;
            outMeshDesc.usedClusterGenerator = unsafeDesc.usedClusterGenerator;
            outMeshDesc.vertexBufferDataGUID = unsafeDesc.vertexBufferDataGUID;
            outMeshDesc.indexBufferDataGUID = unsafeDesc.indexBufferDataGUID;
            outMeshDesc.vertexCount = unsafeDesc.vertexCount;
            outMeshDesc.clusterCount = unsafeDesc.clusterCount;
            outMeshDesc.materialIndices = new int[unsafeDesc.clusterCount];
            outMeshDesc.clusterTriangleCount = new int[unsafeDesc.clusterCount];
            outMeshDesc.osCenter = new Vector3[unsafeDesc.clusterCount];
            outMeshDesc.osExtents = new Vector3[unsafeDesc.clusterCount];

            // fixed pins each managed array so MemCpy writes through a stable address; with
            // clusterCount 0 the arrays are empty and zero bytes are copied.
            fixed (int* materialIndices = outMeshDesc.materialIndices)
            {
                UnsafeUtility.MemCpy((void*)materialIndices, (void*)unsafeDesc.materialIndices, sizeof(int) * outMeshDesc.clusterCount);
            }
            fixed (int* clusterTriangleCount = outMeshDesc.clusterTriangleCount)
            {
                UnsafeUtility.MemCpy((void*)clusterTriangleCount, (void*)unsafeDesc.clusterTriangleCount, sizeof(int) * outMeshDesc.clusterCount);
            }
            fixed (Vector3* osCenter = outMeshDesc.osCenter)
            {
                UnsafeUtility.MemCpy((void*)osCenter, (void*)unsafeDesc.osCenter, UnsafeUtility.SizeOf<Vector3>() * outMeshDesc.clusterCount);
            }
            fixed (Vector3* osExtents = outMeshDesc.osExtents)
            {
                UnsafeUtility.MemCpy((void*)osExtents, (void*)unsafeDesc.osExtents, UnsafeUtility.SizeOf<Vector3>() * outMeshDesc.clusterCount);
            }

            return outMeshDesc;
        }
    }
}
