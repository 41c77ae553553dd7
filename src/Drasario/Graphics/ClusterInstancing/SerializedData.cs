/*
 * Lays out a cluster-instancing data set as one contiguous byte block and moves it between that
 * block and a set of typed unmanaged arrays. ClusterSerializedDataHeader.Create turns the element
 * counts of a ClusterSerializedDataDescription into byte offsets, placing twenty-one sections back
 * to back in one fixed order. ClusterInstancingBigFileData stores those counts and offsets through
 * the big-file serializer. FromBytePtr fills each pointer of ClusterSerializedData from a loaded
 * block and checks that every section ends where the next begins, and ToBytePtr writes the
 * sections back at the same offsets. ClusterSerializedData.Dispose frees whatever arrays are set,
 * and ClusterInstancingBigFileRoot creates the data object before the serializer fills it on read.
 */
using System;
using Drasario.Serialization;
using Drasario.Streaming.BigFile;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Byte offsets of each section, measured from the start of the block. The fields after
    /// totalSize are declared in the same order that Create assigns them, so each offset is greater
    /// than or equal to the one before it.
    /// </summary>
    public struct ClusterSerializedDataHeader
    {
        /// <summary>
        /// Byte length of the whole block, which is also the end of the last section
        /// (keywordsBuffer). FromBytePtr requires keywordsBuffer to end exactly here.
        /// </summary>
        public int totalSize;
        
        public int lodGroupDescriptionsOffset;
        public int lodGroupGuidsOffset;
        public int clustersOffset;

        public int clusterCullingDataOffset;

        public int clusterLODsOffset;
        public int clusterLODMeshesOffset;
        public int clusterLODMeshIDsOffset;

        public int customClustersDataOffset;
        
        public int clusterLocalTransformIndicesOffset;
        public int clusterLocalTransformsOffset;

        /// <summary>
        /// Start of a single uint (4 bytes), not an array, so the next section always begins 4
        /// bytes later.
        /// </summary>
        public int vertexBufferStrideOffset;

        public int meshesAssetsOffset;
        public int texturesOffset;

        public int shadersOffset;
        public int visibilityStatesOffset;
        
        public int materialsOffset;
        public int materialPropertiesOffset;
        public int materialPropertiesDataOffset;
        public int shaderKeywordsOffset;
        public int shaderNameBufferOffset;
        public int keywordsBufferOffset;

        /// <summary>
        /// Walks the sections in a fixed order, and that order is the layout of the block. No
        /// padding is inserted, so each section starts right where the previous one ends.
        /// Reordering these calls moves the sections and makes blocks written with the old order
        /// fail the adjacency checks in FromBytePtr or load into the wrong arrays.
        /// </summary>
        public static ClusterSerializedDataHeader Create(in ClusterSerializedDataDescription desc)
        {
            ClusterSerializedDataHeader header;

            // The running sum is kept in 64 bits, and each returned start is cast to int only when
            // it is stored in the header.
            ulong offset = 0;
            header.lodGroupDescriptionsOffset = (int)GetOffset<ClusterLODGroupDescription>((uint)desc.lodGroupCount, ref offset);
            header.lodGroupGuidsOffset = (int)GetOffset<AssetGUID>((uint)desc.lodGroupCount, ref offset);
            header.clustersOffset = (int)GetOffset<PackedCluster>((uint)desc.clusterCount, ref offset);
            header.clusterCullingDataOffset = (int)GetOffset<ClusterCullingData>((uint)desc.clusterCount, ref offset);
            header.clusterLODsOffset = (int)GetOffset<ClusterLOD>((uint)desc.lodCount, ref offset);
            header.clusterLODMeshesOffset = (int)GetOffset<ClusterLODMeshes>((uint)desc.lodCount, ref offset);
            header.clusterLODMeshIDsOffset = (int)GetOffset<uint>((uint)desc.lodMeshIDCount, ref offset);
            header.customClustersDataOffset = (int)GetOffset<uint>((uint)desc.customDataCount, ref offset);
            header.clusterLocalTransformIndicesOffset = (int)GetOffset<uint>((uint)desc.clusterCount, ref offset);
            header.clusterLocalTransformsOffset = (int)GetOffset<PackedTransform>((uint)desc.localTransformCount, ref offset);
            // Example: if clusterLocalTransformsOffset is 1000 and there are no local transforms,
            // the stride sits at 1000 and meshesAssetsOffset becomes 1004.
            header.vertexBufferStrideOffset = (int)GetOffset<uint>(1, ref offset);

            header.meshesAssetsOffset = (int)GetOffset<ClusterMeshAssetData>((uint)desc.meshCount, ref offset);
            header.texturesOffset = (int)GetOffset<ClusterTextureAssetData>((uint)desc.textureCount, ref offset);

            header.shadersOffset = (int)GetOffset<ClusterInstancingShader>((uint)desc.shaderCount, ref offset);
            header.visibilityStatesOffset = (int)GetOffset<ClusterInstancingPipelineState>((uint)desc.visibilityShaderCount, ref offset);
            
            header.materialsOffset = (int)GetOffset<ClusterInstancingMaterial>((uint)desc.materialCount, ref offset);
            header.materialPropertiesOffset = (int)GetOffset<ClusterInstancingMaterialProperty>((uint)desc.materialPropertyCount, ref offset);
            // This section is counted in bytes, so its count is already its byte size. The two
            // char sections below take 2 bytes per char.
            header.materialPropertiesDataOffset = (int)GetOffset<Byte>((uint)desc.materialPropertyDataSize, ref offset);
            header.shaderKeywordsOffset = (int)GetOffset<ClusterInstancingStringHandle>((uint)desc.keywordsCount, ref offset);
            header.shaderNameBufferOffset = (int)GetOffset<char>((uint)desc.shaderNameBufferLength, ref offset);
            header.keywordsBufferOffset = (int)GetOffset<char>((uint)desc.keywordsBufferLength, ref offset);

            // A count of zero returns the current offset without advancing it, which yields the
            // end of the last section.
            header.totalSize = (int)GetOffset<Byte>(0, ref offset);

            return header;
        }

        /// <summary>
        /// Returns where the next section starts, then advances the shared cursor past count
        /// elements of T. Example: with the cursor at 40 and three uints, it returns 40 and leaves
        /// the cursor at 52. A zero count gives an empty section whose start equals the next
        /// section's start.
        /// </summary>
        private static ulong GetOffset<T>(uint count, ref ulong offset) where T : unmanaged
        {
            ulong result = offset;
            // The count is widened to ulong before the multiply, so the product is computed in 64
            // bits.
            offset = offset + count * (ulong)UnsafeUtility.SizeOf<T>();
            return result;
        }
    }

    /// <summary>
    /// Holds one pointer per section of the block, plus the stride by value. It stores no element
    /// counts; those come from the ClusterSerializedDataDescription that is passed alongside it to
    /// FromBytePtr and ToBytePtr.
    /// </summary>
    public struct ClusterSerializedData
    {
        public unsafe ClusterLODGroupDescription* lodGroupDescriptions;

        public unsafe AssetGUID* lodGroupGuids;

        public unsafe PackedCluster* clusters;

        public unsafe ClusterCullingData* clusterCullingData;

        public unsafe ClusterLOD* clusterLODs;
        public unsafe ClusterLODMeshes* clusterLODMeshes;

        public unsafe uint* clusterLODMeshIDs;

        public unsafe uint* customClustersData;

        public unsafe uint* clusterLocalTransformIndices;
        public unsafe PackedTransform* clusterLocalTransforms;

        public uint vertexBufferStride;

        public unsafe ClusterMeshAssetData* meshesAssets;
        public unsafe ClusterTextureAssetData* textures;

        public unsafe ClusterInstancingShader* shaders;
        public unsafe ClusterInstancingPipelineState* visibilityShaders;
        
        public unsafe ClusterInstancingMaterial* materials;
        public unsafe ClusterInstancingMaterialProperty* materialProperties;
        public unsafe byte* materialPropertiesData;
        public unsafe ClusterInstancingStringHandle* shaderKeywords;
        public unsafe char* shaderNameBuffer;
        public unsafe char* keywordsBuffer;

        /// <summary>
        /// Requires every pointer to be non-null except customClustersData, shaderKeywords and
        /// keywordsBuffer, which this check does not test. It also requires a non-zero stride, so a
        /// default-initialized struct always fails.
        /// </summary>
        public static unsafe bool IsValid(in ClusterSerializedData data)
        {
            return 
                data.lodGroupDescriptions != null &&
                data.lodGroupGuids != null && 
                data.clusters != null &&
                data.clusterCullingData != null &&
                data.clusterLODs != null &&
                data.clusterLODMeshes != null &&
                data.clusterLODMeshIDs != null &&
                data.clusterLocalTransformIndices != null &&
                data.clusterLocalTransforms != null &&
                data.meshesAssets != null &&
                data.textures != null &&
                data.shaders != null &&
                data.visibilityShaders != null &&
                data.materials != null &&
                data.materialProperties != null &&
                data.materialPropertiesData != null &&
                data.shaderNameBuffer != null &&
                data.vertexBufferStride != 0;
        }

        /// <summary>
        /// Frees each non-null pointer with the given allocator and then nulls it. Because the
        /// struct is passed by ref, the caller's copy is cleared, and a second call frees nothing.
        /// The allocator must be the one the arrays were allocated with. vertexBufferStride is left
        /// unchanged.
        /// </summary>
        public static unsafe void Dispose(ref ClusterSerializedData data, Allocator allocator)
        {
            if (data.lodGroupDescriptions != null)
            {
                GraphicsUnsafeUtility.Free(data.lodGroupDescriptions, allocator);
                data.lodGroupDescriptions = null;
            }
            if (data.lodGroupGuids != null)
            {
                GraphicsUnsafeUtility.Free(data.lodGroupGuids, allocator);
                data.lodGroupGuids = null;
            }
            if (data.clusters != null)
            {
                GraphicsUnsafeUtility.Free(data.clusters, allocator);
                data.clusters = null;
            }
            if (data.clusterCullingData != null)
            {
                GraphicsUnsafeUtility.Free(data.clusterCullingData, allocator);
                data.clusterCullingData = null;
            }
            if (data.clusterLODs != null)
            {
                GraphicsUnsafeUtility.Free(data.clusterLODs, allocator);
                data.clusterLODs = null;
            }
            if (data.clusterLODMeshes != null)
            {
                GraphicsUnsafeUtility.Free(data.clusterLODMeshes, allocator);
                data.clusterLODMeshes = null;
            }
            if (data.clusterLODMeshIDs != null)
            {
                GraphicsUnsafeUtility.Free(data.clusterLODMeshIDs, allocator);
                data.clusterLODMeshIDs = null;
            }
            if (data.customClustersData != null)
            {
                GraphicsUnsafeUtility.Free(data.customClustersData, allocator);
                data.customClustersData = null;
            }
            if (data.clusterLocalTransformIndices != null)
            {
                GraphicsUnsafeUtility.Free(data.clusterLocalTransformIndices, allocator);
                data.clusterLocalTransformIndices = null;
            }
            if (data.clusterLocalTransforms != null)
            {
                GraphicsUnsafeUtility.Free(data.clusterLocalTransforms, allocator);
                data.clusterLocalTransforms = null;
            }
            if (data.meshesAssets != null)
            {
                GraphicsUnsafeUtility.Free(data.meshesAssets, allocator);
                data.meshesAssets = null;
            }
            if (data.textures != null)
            {
                GraphicsUnsafeUtility.Free(data.textures, allocator);
                data.textures = null;
            }
            if (data.shaders != null)
            {
                GraphicsUnsafeUtility.Free(data.shaders, allocator);
                data.shaders = null;
            }
            if (data.visibilityShaders != null)
            {
                GraphicsUnsafeUtility.Free(data.visibilityShaders, allocator);
                data.visibilityShaders = null;
            }
            if (data.materials != null)
            {
                GraphicsUnsafeUtility.Free(data.materials, allocator);
                data.materials = null;
            }
            if (data.materialProperties != null)
            {
                GraphicsUnsafeUtility.Free(data.materialProperties, allocator);
                data.materialProperties = null;
            }
            if (data.materialPropertiesData != null)
            {
                GraphicsUnsafeUtility.Free(data.materialPropertiesData, allocator);
                data.materialPropertiesData = null;
            }
            if (data.shaderKeywords != null)
            {
                GraphicsUnsafeUtility.Free(data.shaderKeywords, allocator);
                data.shaderKeywords = null;
            }
            if (data.shaderNameBuffer != null)
            {
                GraphicsUnsafeUtility.Free(data.shaderNameBuffer, allocator);
                data.shaderNameBuffer = null;
            }
            if (data.keywordsBuffer != null)
            {
                GraphicsUnsafeUtility.Free(data.keywordsBuffer, allocator);
                data.keywordsBuffer = null;
            }
        }
    }

    /// <summary>
    /// Big-file entry that carries the counts (desc) and offsets (header) of one block. Serialize
    /// stores only these values, not the section contents.
    /// </summary>
    public class ClusterInstancingBigFileData : IBigFileData
    {
        public ClusterSerializedDataHeader header;
        public ClusterSerializedDataDescription desc;

        public ClusterInstancingBigFileData(IBigFileTreeNode owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Wraps the BigFile in a new ClusterInstancingBigFileTreeNode, so the entry gets its own
        /// node before it reaches the base constructor.
        /// </summary>
        public ClusterInstancingBigFileData(BigFile owner)
            : base(new ClusterInstancingBigFileTreeNode(owner))
        {
        }
        
        /// <summary>
        /// Builds an entry with no owning node.
        /// </summary>
        public ClusterInstancingBigFileData()
            : base(null)
        {
        }

        /// <summary>
        /// One method serves both reading and writing, so the order of the calls below is the
        /// stored format. The base data comes first, then the 16 counts, then the 21 offsets, then
        /// totalSize. Inserting or reordering a call makes existing data read back into the wrong
        /// fields.
        /// </summary>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);

            serializer.Serialize(ref desc.lodGroupCount, "lodGroupCount");
            serializer.Serialize(ref desc.clusterCount, "clusterCount");
            serializer.Serialize(ref desc.lodCount, "lodCount");
            serializer.Serialize(ref desc.lodMeshIDCount, "lodMeshIDCount");
            serializer.Serialize(ref desc.customDataCount, "customDataCount");
            serializer.Serialize(ref desc.localTransformCount, "localTransformCount");
            serializer.Serialize(ref desc.meshCount, "meshCount");
            serializer.Serialize(ref desc.textureCount, "textureCount");
            serializer.Serialize(ref desc.shaderCount, "shaderCount");
            serializer.Serialize(ref desc.visibilityShaderCount, "visibilityShaderCount");
            serializer.Serialize(ref desc.materialCount, "materialCount");
            serializer.Serialize(ref desc.materialPropertyCount, "materialPropertyCount");
            serializer.Serialize(ref desc.materialPropertyDataSize, "materialPropertyDataSize");
            serializer.Serialize(ref desc.keywordsCount, "keywordsCount");
            serializer.Serialize(ref desc.shaderNameBufferLength, "shaderNameBufferLength");
            serializer.Serialize(ref desc.keywordsBufferLength, "keywordsBufferLength");

            // Offsets are read back exactly as they were stored and are not recomputed with
            // Create. FromBytePtr is what checks them against the counts above.
            serializer.Serialize(ref header.lodGroupDescriptionsOffset, "lodGroupDescriptionsOffset");
            serializer.Serialize(ref header.lodGroupGuidsOffset, "lodGroupGuidsOffset");
            serializer.Serialize(ref header.clustersOffset, "clustersOffset");
            serializer.Serialize(ref header.clusterCullingDataOffset, "clusterCullingDataOffset");
            serializer.Serialize(ref header.clusterLODsOffset, "clusterLODsOffset");
            serializer.Serialize(ref header.clusterLODMeshesOffset, "clusterLODMeshesOffset");
            serializer.Serialize(ref header.clusterLODMeshIDsOffset, "clusterLODMeshIDsOffset");
            serializer.Serialize(ref header.customClustersDataOffset, "customClustersDataOffset");
            serializer.Serialize(ref header.clusterLocalTransformIndicesOffset, "clusterLocalTransformIndicesOffset");
            serializer.Serialize(ref header.clusterLocalTransformsOffset, "clusterLocalTransformsOffset");
            serializer.Serialize(ref header.vertexBufferStrideOffset, "vertexBufferStrideOffset");
            serializer.Serialize(ref header.meshesAssetsOffset, "meshesAssetsOffset");
            serializer.Serialize(ref header.texturesOffset, "texturesOffset");
            serializer.Serialize(ref header.shadersOffset, "shadersOffset");
            serializer.Serialize(ref header.visibilityStatesOffset, "visibilityStatesOffset");
            serializer.Serialize(ref header.materialsOffset, "materialsOffset");
            serializer.Serialize(ref header.materialPropertiesOffset, "materialPropertiesOffset");
            serializer.Serialize(ref header.materialPropertiesDataOffset, "materialPropertiesDataOffset");
            serializer.Serialize(ref header.shaderKeywordsOffset, "shaderKeywordsOffset");
            serializer.Serialize(ref header.shaderNameBufferOffset, "shaderNameBufferOffset");
            serializer.Serialize(ref header.keywordsBufferOffset, "keywordsBufferOffset");

            // Stored last, even though it is the first field declared in the header struct.
            serializer.Serialize(ref header.totalSize, "totalSize");
        }

        /// <summary>
        /// Requires the entry's storage access to be a BigFileShatteredAccess. Any other type makes
        /// the cast throw InvalidCastException, and a null access throws when RelativeFilePath is
        /// read.
        /// </summary>
        public static string GetShatteredFilePath(in ClusterInstancingBigFileData data)
        {
            return ((BigFileShatteredAccess)data._bigFileDataStorageAccess).RelativeFilePath;
        }

        /// <summary>
        /// The pointer is used only to fix T; its value is never read, which is why FromBytePtr can
        /// pass a null uint pointer for the stride. Returns whether a section of count elements
        /// starting at offset ends exactly at newOffset. Example: 3 uints at 100 require newOffset
        /// to be 112. The size is computed in 32-bit arithmetic.
        /// </summary>
        private static unsafe bool ValidatePtr<T>(T* ptr, ulong offset, uint count, ulong newOffset) where T : unmanaged
        {
            var size = count * (uint)UnsafeUtility.SizeOf<T>();
            return offset + size == newOffset;
        }
        
        /// <summary>
        /// Alternates two steps: GetFromByte fills one section's pointer from dataPtr at its header
        /// offset, and ValidatePtr checks that the header's next offset equals that start plus the
        /// section's size from desc. The sections follow the order used in Create, and the final
        /// check ties keywordsBuffer to totalSize. The non-short-circuit &amp; runs every step even
        /// after one fails, so every out field is assigned, and the result is true only if all
        /// steps succeed. desc and header must be the pair stored together by Serialize.
        /// </summary>
        public static unsafe bool FromBytePtr(in ClusterSerializedDataDescription desc, in ClusterSerializedDataHeader header, byte* dataPtr, ref ClusterSerializedData data)
        {
            // Starting value for the & chain. The result depends only on the calls that follow it.
            bool loadSucceeded = true;

            return loadSucceeded &
                GraphicsUnsafeUtility.GetFromByte(out data.lodGroupDescriptions, (uint)desc.lodGroupCount, dataPtr, (ulong)header.lodGroupDescriptionsOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.lodGroupDescriptions, (ulong)header.lodGroupDescriptionsOffset, (uint)desc.lodGroupCount, (ulong)header.lodGroupGuidsOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.lodGroupGuids, (uint)desc.lodGroupCount, dataPtr, (ulong)header.lodGroupGuidsOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.lodGroupGuids, (ulong)header.lodGroupGuidsOffset, (uint)desc.lodGroupCount, (ulong)header.clustersOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.clusters, (uint)desc.clusterCount, dataPtr, (ulong)header.clustersOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.clusters, (ulong)header.clustersOffset, (uint)desc.clusterCount, (ulong)header.clusterCullingDataOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.clusterCullingData, (uint)desc.clusterCount, dataPtr, (ulong)header.clusterCullingDataOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.clusterCullingData, (ulong)header.clusterCullingDataOffset, (uint)desc.clusterCount, (ulong)header.clusterLODsOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.clusterLODs, (uint)desc.lodCount, dataPtr, (ulong)header.clusterLODsOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.clusterLODs, (ulong)header.clusterLODsOffset, (uint)desc.lodCount, (ulong)header.clusterLODMeshesOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.clusterLODMeshes, (uint)desc.lodCount, dataPtr, (ulong)header.clusterLODMeshesOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.clusterLODMeshes, (ulong)header.clusterLODMeshesOffset, (uint)desc.lodCount, (ulong)header.clusterLODMeshIDsOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.clusterLODMeshIDs, (uint)desc.lodMeshIDCount, dataPtr, (ulong)header.clusterLODMeshIDsOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.clusterLODMeshIDs, (ulong)header.clusterLODMeshIDsOffset, (uint)desc.lodMeshIDCount, (ulong)header.customClustersDataOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.customClustersData, (uint)desc.customDataCount, dataPtr, (ulong)header.customClustersDataOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.customClustersData, (ulong)header.customClustersDataOffset, (uint)desc.customDataCount, (ulong)header.clusterLocalTransformIndicesOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.clusterLocalTransformIndices, (uint)desc.clusterCount, dataPtr, (ulong)header.clusterLocalTransformIndicesOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.clusterLocalTransformIndices, (ulong)header.clusterLocalTransformIndicesOffset, (uint)desc.clusterCount, (ulong)header.clusterLocalTransformsOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.clusterLocalTransforms, (uint)desc.localTransformCount, dataPtr, (ulong)header.clusterLocalTransformsOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.clusterLocalTransforms, (ulong)header.clusterLocalTransformsOffset, (uint)desc.localTransformCount, (ulong)header.vertexBufferStrideOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.vertexBufferStride, dataPtr, (ulong)header.vertexBufferStrideOffset, (ulong)header.totalSize) & 
                ValidatePtr((uint*)null, (ulong)header.vertexBufferStrideOffset, 1, (ulong)header.meshesAssetsOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.meshesAssets, (uint)desc.meshCount, dataPtr, (ulong)header.meshesAssetsOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.meshesAssets, (ulong)header.meshesAssetsOffset, (uint)desc.meshCount, (ulong)header.texturesOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.textures, (uint)desc.textureCount, dataPtr, (ulong)header.texturesOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.textures, (ulong)header.texturesOffset, (uint)desc.textureCount, (ulong)header.shadersOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.shaders, (uint)desc.shaderCount, dataPtr, (ulong)header.shadersOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.shaders, (ulong)header.shadersOffset, (uint)desc.shaderCount, (ulong)header.visibilityStatesOffset) &
                GraphicsUnsafeUtility.GetFromByte(out data.visibilityShaders, (uint)desc.visibilityShaderCount, dataPtr, (ulong)header.visibilityStatesOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.visibilityShaders, (ulong)header.visibilityStatesOffset, (uint)desc.visibilityShaderCount, (ulong)header.materialsOffset) &
                GraphicsUnsafeUtility.GetFromByte(out data.materials, (uint)desc.materialCount, dataPtr, (ulong)header.materialsOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.materials, (ulong)header.materialsOffset, (uint)desc.materialCount, (ulong)header.materialPropertiesOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.materialProperties, (uint)desc.materialPropertyCount, dataPtr, (ulong)header.materialPropertiesOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.materialProperties, (ulong)header.materialPropertiesOffset, (uint)desc.materialPropertyCount, (ulong)header.materialPropertiesDataOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.materialPropertiesData, (uint)desc.materialPropertyDataSize, dataPtr, (ulong)header.materialPropertiesDataOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.materialPropertiesData, (ulong)header.materialPropertiesDataOffset, (uint)desc.materialPropertyDataSize, (ulong)header.shaderKeywordsOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.shaderKeywords, (uint)desc.keywordsCount, dataPtr, (ulong)header.shaderKeywordsOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.shaderKeywords, (ulong)header.shaderKeywordsOffset, (uint)desc.keywordsCount, (ulong)header.shaderNameBufferOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.shaderNameBuffer, (uint)desc.shaderNameBufferLength, dataPtr, (ulong)header.shaderNameBufferOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.shaderNameBuffer, (ulong)header.shaderNameBufferOffset, (uint)desc.shaderNameBufferLength, (ulong)header.keywordsBufferOffset) & 
                GraphicsUnsafeUtility.GetFromByte(out data.keywordsBuffer, (uint)desc.keywordsBufferLength, dataPtr, (ulong)header.keywordsBufferOffset, (ulong)header.totalSize) & 
                ValidatePtr(data.keywordsBuffer, (ulong)header.keywordsBufferOffset, (uint)desc.keywordsBufferLength, (ulong)header.totalSize);
        }

        /// <summary>
        /// Copies each section from data into dataPtr at its header offset, with element counts
        /// taken from desc. dataPtr must provide at least header.totalSize bytes, and each array in
        /// data must hold at least its count. The offsets are taken from the header as given, with
        /// no adjacency checks. The non-short-circuit &amp; attempts every copy even after one
        /// fails.
        /// </summary>
        static unsafe bool ToBytePtr(in ClusterSerializedData data, in ClusterSerializedDataDescription desc, in ClusterSerializedDataHeader header, byte* dataPtr)
        {
            bool saveSucceeded = true;

            return saveSucceeded &
                GraphicsUnsafeUtility.CopyToByte(data.lodGroupDescriptions, (uint)desc.lodGroupCount, dataPtr, (ulong)header.lodGroupDescriptionsOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.lodGroupGuids, (uint)desc.lodGroupCount, dataPtr, (ulong)header.lodGroupGuidsOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.clusters, (uint)desc.clusterCount, dataPtr, (ulong)header.clustersOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.clusterCullingData, (uint)desc.clusterCount, dataPtr, (ulong)header.clusterCullingDataOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.clusterLODs, (uint)desc.lodCount, dataPtr, (ulong)header.clusterLODsOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.clusterLODMeshes, (uint)desc.lodCount, dataPtr, (ulong)header.clusterLODMeshesOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.clusterLODMeshIDs, (uint)desc.lodMeshIDCount, dataPtr, (ulong)header.clusterLODMeshIDsOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.customClustersData, (uint)desc.customDataCount, dataPtr, (ulong)header.customClustersDataOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.clusterLocalTransformIndices, (uint)desc.clusterCount, dataPtr, (ulong)header.clusterLocalTransformIndicesOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.clusterLocalTransforms, (uint)desc.localTransformCount, dataPtr, (ulong)header.clusterLocalTransformsOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.vertexBufferStride, dataPtr, (ulong)header.vertexBufferStrideOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.meshesAssets, (uint)desc.meshCount, dataPtr, (ulong)header.meshesAssetsOffset, (ulong)header.totalSize) & 
                GraphicsUnsafeUtility.CopyToByte(data.textures, (uint)desc.textureCount, dataPtr, (ulong)header.texturesOffset, (ulong)header.totalSize) & 
                GraphicsUnsafeUtility.CopyToByte(data.shaders, (uint)desc.shaderCount, dataPtr, (ulong)header.shadersOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.visibilityShaders, (uint)desc.visibilityShaderCount, dataPtr, (ulong)header.visibilityStatesOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.materials, (uint)desc.materialCount, dataPtr, (ulong)header.materialsOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.materialProperties, (uint)desc.materialPropertyCount, dataPtr, (ulong)header.materialPropertiesOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.materialPropertiesData, (uint)desc.materialPropertyDataSize, dataPtr, (ulong)header.materialPropertiesDataOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.shaderKeywords, (uint)desc.keywordsCount, dataPtr, (ulong)header.shaderKeywordsOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.shaderNameBuffer, (uint)desc.shaderNameBufferLength, dataPtr, (ulong)header.shaderNameBufferOffset, (ulong)header.totalSize) &
                GraphicsUnsafeUtility.CopyToByte(data.keywordsBuffer, (uint)desc.keywordsBufferLength, dataPtr, (ulong)header.keywordsBufferOffset, (ulong)header.totalSize);
        }
    }
    
    /// <summary>
    /// Top-level big-file object that holds a single ClusterInstancingBigFileData entry.
    /// </summary>
    public class ClusterInstancingBigFileRoot : IBigFileRoot
    {
        public ClusterInstancingBigFileData data;

        public ClusterInstancingBigFileRoot(BigFile owner)
            : base(owner)
        {
        }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);

            // When reading, a fresh entry bound to this root's owner is created so SerializeObject
            // has an instance to fill. When writing, the existing data is serialized as it is.
            if (serializer.IsReading())
            {
                data = new ClusterInstancingBigFileData(_owner);
            }

            serializer.SerializeObject(ref data, "Data", parentDataVersion);
        }
    }

    /// <summary>
    /// Adds nothing to its base; it gives entries created from a BigFile a node of this type.
    /// </summary>
    public class ClusterInstancingBigFileTreeNode : IBigFileTreeNode
    {
        public ClusterInstancingBigFileTreeNode(BigFile owner)
            : base(owner)
        {
        }
    }
}
