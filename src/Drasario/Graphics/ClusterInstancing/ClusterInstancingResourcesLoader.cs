/*
 * Services texture and mesh streaming requests each frame by loading their data from packed big
 * files or from Addressables. It then feeds the data to the texture-array and mesh-buffer upload
 * pools. Execute handles textures, then virtual-texture requests, then meshes. For each Executing
 * request it either registers a file upload or starts an asset load, and it resolves the request
 * unless the load step reports it could not be taken. Pending Addressables loads are tracked in
 * native hash maps keyed by their operation handle's hash code, and completion callbacks look them
 * up by that key. A static set of file paths and lists of file handles is shared by every loader,
 * and Dispose schedules those files to close.
 */
using Drasario.Common;
using Drasario.Graphics.StreamingVirtualTextures;
using Drasario.Streaming;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Experimental.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Create must run before Execute and Dispose, since both the native maps and the static file
    /// lists are allocated there.
    /// </summary>
    public struct ClusterInstancingResourcesLoader
    {
        /// <summary>
        /// Texture loads still pending in Addressables, keyed by the operation handle's hash code;
        /// OnTextureAdressableLoaded removes each entry when it uploads it.
        /// </summary>
        private NativeParallelHashMap<int, GraphicsBindlessTextureDescription> loadingTextures;
        /// <summary>
        /// Pending vertex or index buffer loads, keyed by handle hash code; each entry names the
        /// other buffer of its mesh so completion is signalled only once both are gone.
        /// </summary>
        private NativeParallelHashMap<int, Buffer> loadingBuffers;
        private UploadFileToTextureArray textureUploadPool;
        private UploadFileToMeshBuffer meshUploadPool;

        /// <summary>
        /// Static and shared across instances: a path is added to one of the two lists only the
        /// first time it is seen, so each file handle is recorded once for Dispose to close.
        /// </summary>
        private static HashSet<string> openFilesHash;
        private static List<TextureBigFile.FileHandle> textureOpenFiles;
        private static List<MeshBigFile.FileHandle> meshOpenFiles;

        private enum BufferType
        {
            Vertex,
            Index
        }

        /// <summary>
        /// Reports work in progress while either streamer has pending requests, and otherwise asks
        /// the mesh upload pool.
        /// </summary>
        public static bool IsLoading(ref ClusterInstancingResourcesLoader loader)
        {
            if (ClusterInstancing.textureStreamer.staticSystem.requests.PendingRequestCount() > 0 || 
                ClusterInstancing.meshStreamer.requests.PendingRequestCount() > 0)
                return true;

            return UploadFileToMeshBuffer.IsLoading(ref loader.meshUploadPool);
        }

        /// <summary>
        /// Map and pool capacities come from settings. The static file tracking is replaced with
        /// empty collections, so any paths recorded by an earlier loader are forgotten.
        /// </summary>
        public static ClusterInstancingResourcesLoader Create(in ClusterInstancingResourcesLoaderSettings settings)
        {

            ClusterInstancingResourcesLoader loader = new ClusterInstancingResourcesLoader {
                loadingTextures = new NativeParallelHashMap<int, GraphicsBindlessTextureDescription>(
                    (int)settings.maxTextureCount, Allocator.Persistent),
                loadingBuffers = new NativeParallelHashMap<int, Buffer>((int)settings.maxBufferCount, Allocator.Persistent),
                textureUploadPool = UploadFileToTextureArray.Create(settings.maxConcurrentTextureLoad, 
                    32u, 4u, settings.maxTextureArraySize),
                meshUploadPool = UploadFileToMeshBuffer.Create(settings.maxConcurrentMeshLoad, settings.meshLoadBufferSizeInBytes),
            };

            openFilesHash = new HashSet<string>();
            textureOpenFiles = new List<TextureBigFile.FileHandle>();
            meshOpenFiles = new List<MeshBigFile.FileHandle>();

            return loader;
        }

        /// <summary>
        /// The IsCreated checks and null-conditional accesses let Dispose run on a loader that was
        /// never created, or a second time.
        /// </summary>
        public static void Dispose(ref ClusterInstancingResourcesLoader loader)
        {
            if(loader.loadingTextures.IsCreated)
                loader.loadingTextures.Dispose();
            if(loader.loadingBuffers.IsCreated)
                loader.loadingBuffers.Dispose();
            UploadFileToTextureArray.Dispose(ref loader.textureUploadPool);
            UploadFileToMeshBuffer.Dispose(ref loader.meshUploadPool);

            var openFileLength =  (uint) (textureOpenFiles?.Count ?? 0);

            for (uint i = 0; i < openFileLength; i++)
            {
                // Texture files are closed only if they are not closed already; mesh files below
                // are scheduled to close without that check.
                if (!textureOpenFiles[(int) i].asyncHandle.IsClosed())
                    textureOpenFiles[(int) i].asyncHandle.ScheduleCloseFile();
            }
            
            openFileLength = (uint) (meshOpenFiles?.Count ?? 0);

            for (uint i = 0; i < openFileLength; i++)
            {
                meshOpenFiles[(int) i].asyncHandle.ScheduleCloseFile();
            }

            // Nulling the statics makes any later LoadTextureTo2DArray or LoadMesh fail until
            // Create runs again.
            openFilesHash?.Clear();
            openFilesHash = null;
            
            textureOpenFiles?.Clear();
            textureOpenFiles = null;
            
            meshOpenFiles?.Clear();
            meshOpenFiles = null;
        }

        /// <summary>
        /// Order matters only in that texture requests register uploads before SVT requests see the
        /// shared open-file tracking, and meshes run last.
        /// </summary>
        public static unsafe void Execute(ref ClusterInstancingResourcesLoader loader, 
            ref TextureBigFile textureStreaming, ref MeshBigFile meshStreaming, 
            StreamingPreferencesSettings.BigFileType streamingMode, bool useAdressableInEditor)
        {
            ResolveTextureRequests(ref loader, ref ClusterInstancing.textureStreamer.staticSystem, ref textureStreaming, streamingMode, useAdressableInEditor);
            StreamingVirtualTexture.ResolveSVTRequests(ref textureStreaming, streamingMode, ref openFilesHash, ref textureOpenFiles);
            ResolveMeshesRequest(ref loader, ref ClusterInstancing.meshStreamer, ref meshStreaming, streamingMode, useAdressableInEditor);
        }
        
        /// <summary>
        /// Walks every request slot and handles at most as many Executing requests as the texture
        /// upload pool has free slots. The pool is executed afterwards in every case, so uploads
        /// already registered keep moving even when no slot is free.
        /// </summary>
        private static unsafe void ResolveTextureRequests(ref ClusterInstancingResourcesLoader loader, 
            ref StreamingTextureArraySystem system, ref TextureBigFile bigFile, 
            StreamingPreferencesSettings.BigFileType streamingMode, bool useAddressableInEditor)
        {
            var freeCountUpload = UploadFileToTextureArray.GetFreeCount(in loader.textureUploadPool);
            if (freeCountUpload > 0)
            {
                ref var textureRequests = ref system.requests;
                var textureRequestCount = textureRequests.PendingRequestCount();

                if (textureRequestCount > 0)
                {
                    var requestPtr = textureRequests.GetFirstRequest();
                    var uploadCount = 0u;

                    // The loop runs over count slots rather than the pending count, since pending
                    // requests can sit anywhere in the container.
                    for (int i = 0; i < textureRequests.count; i++)
                    {
                        var request = (requestPtr + i);
                        if (request->state == ResourceRequestContainer<GraphicsBindlessTextureDescription>.ResourceRequestState.Executing 
                            && uploadCount < freeCountUpload)
                        {
                            var requestData = request->data;

                            var submit = true;
                            // A non-null big file selects packed-file streaming; otherwise the
                            // texture comes from Addressables. That path always leaves submit
                            // true, so its request is resolved at once.
                            if(bigFile != null)
                                // Update big file
                                submit = LoadTextureTo2DArray(in system, ref loader.textureUploadPool, ref bigFile, 
                                    streamingMode, in requestData);
                            else
                                // Use addressable asset
                                LoadAdressableTexture(ref loader.loadingTextures, in requestData, loader.OnTextureAdressableLoaded);

                            // Counts every handled request, whichever source it uses, against the
                            // free upload slots.
                            uploadCount++;

                            // An unsubmitted request stays Executing and is tried again on a later
                            // call.
                            if (submit)
                                textureRequests.ResolveRequest(request);
                        }
                    }                    
                }
            }
            
            UploadFileToTextureArray.Execute(ref loader.textureUploadPool);
        }
        
        /// <summary>
        /// Like ResolveTextureRequests but with no per-call cap: every Executing request is tried,
        /// and a false result from LoadMesh or LoadAddressableMesh keeps it for a later call. The
        /// pool then executes against the streamer's allocator, where mesh memory lives.
        /// </summary>
        private static unsafe void ResolveMeshesRequest(ref ClusterInstancingResourcesLoader loader, 
            ref ClusterMeshStreamer system, ref MeshBigFile bigFile, 
            StreamingPreferencesSettings.BigFileType streamingMode, bool useAddressableInEditor)
        {
            var freeCountUpload = UploadFileToMeshBuffer.GetFreeCount(in loader.meshUploadPool);
            if (freeCountUpload > 0)
            {
                ref var meshRequests = ref system.requests;
                var meshRequestCount = meshRequests.PendingRequestCount();

                if (meshRequestCount > 0)
                {
                    var requestPtr = system.requests.GetFirstRequest();

                    for (int i = 0; i < meshRequests.count; i++)
                    {
                        var request = (requestPtr + i);
                        if (request->state == ResourceRequestContainer<ClusterMeshRequest>.ResourceRequestState.Executing)
                        {
                            var requestData = request->data;
                            var submit = true;

                            if(bigFile != null)
                                // Update big file
                                submit = LoadMesh(ref system, ref loader.meshUploadPool, ref bigFile, 
                                    streamingMode, in requestData);
                            else
                                // Use addressable asset
                                submit = LoadAddressableMesh(ref loader, requestData);

                            if(submit)   
                                meshRequests.ResolveRequest(request);
                        }
                    }                    
                }
            }

            UploadFileToMeshBuffer.Execute(ref loader.meshUploadPool, ref system.allocator);
        }

        /// <summary>
        /// Looks up the texture's dimensions, format and byte offset in the big file, and targets
        /// the slice of the array texture assigned to desc.texture. It returns whether the pool
        /// accepted the upload.
        /// </summary>
        private static bool LoadTextureTo2DArray(in StreamingTextureArraySystem system, ref UploadFileToTextureArray pool, 
            ref TextureBigFile bigFile, StreamingPreferencesSettings.BigFileType streamingMode, in GraphicsBindlessTextureDescription desc)
        {
            var fileHandle = TextureBigFile.GetFileHandle(ref bigFile, streamingMode, desc.handle.index, 
                out int width, out int height, out int mipCount, out GraphicsFormat format, out long offsetInBytes);
            
            // Paths are recorded once so Dispose closes each open file a single time.
            if (!openFilesHash.Contains(fileHandle.path))
            {
                openFilesHash.Add(fileHandle.path);
                textureOpenFiles.Add(fileHandle);
            }

            var srcDesc = new UploadFileToTextureArray.SourceDescription()
            {
                width = width,
                height = height,
                mipmapCount = mipCount,
                format = format,
            };

            var texture = StreamingTextureArraySystem.GetTexture(in system, desc.texture, out var slice);
            var dstDesc = new UploadFileToTextureArray.DestinationDescription()
            {
                texture = texture,
                slice = slice,
            };

            var success = UploadFileToTextureArray.RegisterTextureUpload(ref pool, in srcDesc, ref fileHandle.asyncHandle, fileHandle.path,
                offsetInBytes, false, in dstDesc, out var _);
            return success;
        }

        /// <summary>
        /// A load that is already done is uploaded and released at once. A pending one is tracked
        /// under its handle hash with the callback attached, unless that key is already pending, in
        /// which case this extra handle is released and the earlier load finishes the upload.
        /// </summary>
        private static void LoadAdressableTexture(
            ref NativeParallelHashMap<int, GraphicsBindlessTextureDescription> loadingTextures,
            in GraphicsBindlessTextureDescription desc,
            System.Action<AsyncOperationHandle<Texture>> callback
        )
        {
            var handle = Addressables.LoadAssetAsync<Texture>(AssetGUID.ToString(desc.guid));
            var hashCode = handle.GetHashCode();

            if (!handle.IsDone)
            {
                if (loadingTextures.IsCreated && loadingTextures.ContainsKey(hashCode))
                {
                    Addressables.Release(handle);
                    return;
                }
    
                loadingTextures.Add(hashCode, desc);
                // The callback is bound to a copy of the loader struct. Its NativeParallelHashMap
                // shares native storage with the original, so the entry added here is visible to
                // the callback.
                handle.Completed += callback;
            }
            else
            {
                StreamingTextureArraySystem.UploadTexture(in ClusterInstancing.textureStreamer.staticSystem, handle.Result, desc.texture);
                Addressables.Release(handle);
            }
        }
        
        /// <summary>
        /// Uploads only loads still tracked in loadingTextures, removing the entry so each texture
        /// is uploaded once. The handle is released either way.
        /// </summary>
        private void OnTextureAdressableLoaded(AsyncOperationHandle<Texture> handle)
        {
            var hashCode = handle.GetHashCode();

            if (loadingTextures.ContainsKey(hashCode))
            {
                var textureAsset = handle.Result;
                var desc = loadingTextures[hashCode];
                StreamingTextureArraySystem.UploadTexture(in ClusterInstancing.textureStreamer.staticSystem, textureAsset, desc.texture);
                loadingTextures.Remove(hashCode);
            }

            Addressables.Release(handle);
        }
        
        /// <summary>
        /// Reads vertex and index counts, strides and the byte offset from the big file and
        /// registers one upload of both buffers. The request's completed pointer is passed through,
        /// and the result is whether the pool took the upload.
        /// </summary>
        private static unsafe bool LoadMesh(ref ClusterMeshStreamer streamer, ref UploadFileToMeshBuffer pool,
            ref MeshBigFile bigFile, StreamingPreferencesSettings.BigFileType streamingMode, in ClusterMeshRequest meshRequest)
        {
            var fileHandle = MeshBigFile.GetFileHandle(ref bigFile, streamingMode, meshRequest.desc.handle.index, 
                out int vertexCount, out int vertexStride, out int indexCount, out int indexStride, out long offsetInBytes);
            
            if (!openFilesHash.Contains(fileHandle.path))
            {
                openFilesHash.Add(fileHandle.path);
                meshOpenFiles.Add(fileHandle);   
            }
            
            var srcDesc = new UploadFileToMeshBuffer.SourceDescription
            {
                mesh = new UploadFileToMeshBuffer.MeshDescription()
                {
                    indexCount = (uint)indexCount,
                    vertexCount = (uint)vertexCount,
                    indexStride = (uint)indexStride,
                    vertexStride = (uint)vertexStride
                },
            };

            var dstDesc = new UploadFileToMeshBuffer.DestinationDescription()
            {
                meshIndex = meshRequest.desc.handle.index,
                completed = meshRequest.completed,
            };

            var success = pool.RegisterMeshUpload(ref streamer.allocator, in srcDesc, ref fileHandle.asyncHandle, fileHandle.path,
                offsetInBytes, false, in dstDesc);            
            return success;
        }

        /// <summary>
        /// Starts Addressables loads for the vertex and index assets, uploading any that are
        /// already done. When both finish immediately it sets completed and returns true. Otherwise
        /// the pending buffers are tracked with each other's hash, so the later callback sets
        /// completed.
        /// </summary>
        private static unsafe bool LoadAddressableMesh(ref ClusterInstancingResourcesLoader loader, ClusterMeshRequest meshRequest)
        {
            var vertexBufferHandle = Addressables.LoadAssetAsync<TextAsset>(AssetGUID.ToString(meshRequest.desc.vertexBufferAsset));
            var vertexHashCode = vertexBufferHandle.GetHashCode();

            var vertexBufferHandleIsDone = false;
            
            // A synchronously finished load is uploaded and released here, so it is never added to
            // loadingBuffers.
            if (vertexBufferHandle.IsDone)
            {
                UploadBufferData(vertexBufferHandle.Result.bytes, meshRequest.desc.handle.index, BufferType.Vertex, (uint)vertexBufferHandle.Result.bytes.Length, null);
                Addressables.Release(vertexBufferHandle);
                vertexBufferHandleIsDone = true;
            }
            
            var indexBufferHandle = Addressables.LoadAssetAsync<TextAsset>(AssetGUID.ToString(meshRequest.desc.indexBufferAsset));
            var indexHashCode = indexBufferHandle.GetHashCode();

            var indexBufferHandleIsDone = false;

            if (indexBufferHandle.IsDone)
            {
                UploadBufferData(indexBufferHandle.Result.bytes, meshRequest.desc.handle.index, BufferType.Index, (uint)indexBufferHandle.Result.bytes.Length, null);
                Addressables.Release(indexBufferHandle);
                indexBufferHandleIsDone = true;
            }
            
            // Mesh completed on the two buffer were available (accelerated/improved loading time)
            if (vertexBufferHandleIsDone && indexBufferHandleIsDone)
            {
                if(meshRequest.completed != null)
                    *(meshRequest.completed) = 1;

                return true;
            }

            // A buffer another mesh is still loading shares its operation and so its key; this mesh
            // lets go of its pending handles and is retried on a later frame.
            if ((!vertexBufferHandleIsDone && loader.loadingBuffers.ContainsKey(vertexHashCode)) || (!indexBufferHandleIsDone && loader.loadingBuffers.ContainsKey(indexHashCode)))
            {
                if (!vertexBufferHandleIsDone) Addressables.Release(vertexBufferHandle);
                if (!indexBufferHandleIsDone) Addressables.Release(indexBufferHandle);
                return false;
            }
            
            // Each pending buffer is registered with the other buffer's key as its dependant. If
            // the other buffer already finished, its key is never present, so this buffer's
            // callback alone completes the mesh.
            if (!vertexBufferHandleIsDone)
            {
                var data = new Buffer()
                {
                    type = BufferType.Vertex,
                    dependantHashCode = indexHashCode,
                    meshIndex = meshRequest.desc.handle.index,
                    completed = meshRequest.completed,
                };
                
                // The check above keeps the key from being pending already; Add fails on a duplicate.
                loader.loadingBuffers.Add(vertexHashCode, data);
                vertexBufferHandle.Completed += loader.OnBufferAddressableAssetLoaded;
            }
            
            if (!indexBufferHandleIsDone)
            {
                var data = new Buffer()
                {
                    type = BufferType.Index,
                    dependantHashCode = vertexHashCode,
                    meshIndex = meshRequest.desc.handle.index,
                    completed = meshRequest.completed,
                };
                
                loader.loadingBuffers.Add(indexHashCode, data);
                indexBufferHandle.Completed += loader.OnBufferAddressableAssetLoaded;
            }

            // True means the request is taken, even though completion may still be signalled later
            // through meshRequest.completed.
            return true;
        }

        /// <summary>
        /// Bookkeeping for one pending mesh buffer: which buffer it is, the hash key of the same
        /// mesh's other buffer, the mesh to upload into, and the flag to set when the mesh is
        /// whole.
        /// </summary>
        private struct Buffer
        {
            public BufferType type;
            public int dependantHashCode;
            public uint meshIndex;
            public unsafe uint* completed;
        }

        private unsafe void OnBufferAddressableAssetLoaded(AsyncOperationHandle<TextAsset> handle)
        {
            var hashCode = handle.GetHashCode();
            if (loadingBuffers.ContainsKey(hashCode))
            {
                var buffer = loadingBuffers[hashCode];
                UploadBufferData(handle.Result.bytes, buffer.meshIndex, buffer.type, (uint) handle.Result.bytes.Length, null);

                loadingBuffers.Remove(hashCode);

                // When the other buffer of the same mesh is no longer pending, both are loaded and we can notify the result
                if (buffer.completed != null && !loadingBuffers.ContainsKey(buffer.dependantHashCode))
                    *(buffer.completed) = 1;
            }

            Addressables.Release(handle);
        }

        /// <summary>
        /// Converts the bytes to a temporary native array of the right element type and uploads it
        /// into the mesh streamer's allocator for meshIndex. The completed pointer is set only when
        /// non-null; the callers here pass null and signal completion themselves.
        /// </summary>
        private static unsafe void UploadBufferData(byte[] bytesArray, uint meshIndex, BufferType bufferType, uint sizeInBytes, uint* completed)
        {
            switch (bufferType)
            {
                case BufferType.Vertex:
                {
                    var uploadData = CopyBytesToNativeArray<byte>(bytesArray, Allocator.Temp);
                    ClusterMeshStreamerAllocator.UploadVertexData(ref ClusterInstancing.meshStreamer.allocator, 
                        uploadData, meshIndex, sizeInBytes);
                    // Temp memory is released right after the upload call returns.
                    uploadData.Dispose();
                    break;
                }
                case BufferType.Index:
                {
                    // Index data is reinterpreted as 32-bit indices; any trailing bytes past a
                    // multiple of four are not copied.
                    var uploadData = CopyBytesToNativeArray<uint>(bytesArray, Allocator.Temp);
                    ClusterMeshStreamerAllocator.UploadIndexData(ref ClusterInstancing.meshStreamer.allocator, 
                        uploadData, meshIndex, sizeInBytes);
                    uploadData.Dispose();
                    break;
                }
            }

            if(completed != null)
                *(completed) = 1;
        }
        
        private static unsafe NativeArray<T> CopyBytesToNativeArray<T>(byte[] bytesArray, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.UninitializedMemory)where T : struct
        {
            // Element count rounds down: 10 bytes read as uint give 2 elements (8 bytes), and
            // MemCpy copies only those 8.
            var nativeArray = new NativeArray<T>(bytesArray.Length / UnsafeUtility.SizeOf(typeof(T)), allocator, options);

            // The managed array is pinned only for the duration of the copy.
            fixed (byte* bytesPointer = bytesArray)
            {
                UnsafeUtility.MemCpy(nativeArray.GetUnsafePtr(), bytesPointer, (long)nativeArray.Length * UnsafeUtility.SizeOf(typeof(T)));
            }

            return nativeArray;
        }
    }
}
