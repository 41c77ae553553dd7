/*
 * Holds a seed's instance data as one raw block of unmanaged memory and exposes it as a
 * NativeArray of a chosen unmanaged element type. The block is allocated with the persistent
 * allocator, either when the serializer reads or when cooked binary data is loaded, and ReleasePtr
 * or the finalizer frees it. ToNativeArray wraps the block without copying, so the array is usable
 * only until ReleasePtr runs.
 */
using System;
using System.IO;
using UnityEngine;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Streaming.BigFile;
using Drasario.Graphics;
using UnityEngine.Rendering;
using Drasario.Graphics.ClusterInstancing;
using Unity.Entities.LowLevel.Unsafe;
using Drasario.Streaming;

namespace Drasario.Terrain
{
    /// <summary>
    /// This class only has one field for the instances list. This is used when a Seed spawn multiple instances
    /// </summary>
    public class IMultiInstanceSpawnSeedBase<t_nativeSeedData> : ISpawnSeedBase where t_nativeSeedData : unmanaged
    {
        /// <summary>
        /// Persistent, so the block lives until ReleasePtr frees it; Free must be given the same
        /// allocator that Malloc used.
        /// </summary>
        private static readonly Allocator Allocator = Allocator.Persistent;

        /// <summary>
        /// Size of the block in bytes, handled before the bytes themselves.
        /// </summary>
        private int _byteCount;

        private unsafe void* _ptr = null;

        /// <summary>
        /// Source bytes for the write path; Serialize writes the first _byteCount of them.
        /// </summary>
        private byte[] _instancesToWrite;

        unsafe public void* Ptr
        {
            get
            {
                return _ptr;
            }
        }

        unsafe public IMultiInstanceSpawnSeedBase()
        {
            _byteCount = 0;
            _ptr = null;
            _instancesToWrite = null;
        }

        ~IMultiInstanceSpawnSeedBase()
        {
            ReleasePtr();
        }
        
        /// <summary>
        /// Handles an int byte count followed by that many raw bytes, in that order on both write
        /// and read.
        /// </summary>
        public override unsafe void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _byteCount, "ByteCount");

            if (serializer.IsWriting())
            {
                Span<byte> instancesToWrite_SPan = new Span<byte>(_instancesToWrite, 0, _byteCount);
                serializer.Serialize(ref instancesToWrite_SPan, "Bytes");
            }
            else
            {
                // On read, memory for the count just read is allocated with uint alignment, and
                // the serializer fills it through a Span over the raw pointer.
                _ptr = UnsafeUtility.Malloc(_byteCount, UnsafeUtility.AlignOf<uint>(), Allocator);
                Span<byte> instancesToWrite_SPan = new Span<byte>(_ptr, _byteCount);
                serializer.Serialize(ref instancesToWrite_SPan, "Bytes");
            }
        }

        /// <summary>
        /// Frees once and nulls the pointer, so further calls do nothing and ToNativeArray logs an
        /// error instead of reading freed memory.
        /// </summary>
        public unsafe void ReleasePtr()
        {
            if (_ptr != null)
            {
                UnsafeUtility.Free(_ptr, Allocator);
                _ptr = null;
            }
        }

        /// <summary>
        /// Cooked layout is an int byte count followed by the raw bytes.
        /// </summary>
        public override unsafe void LoadCookOutputData(BinaryReader binaryReader, byte version)
        {
            _byteCount = binaryReader.ReadInt32();
            _ptr = UnsafeUtility.Malloc(_byteCount, UnsafeUtility.AlignOf<uint>(), Allocator);

            Span<byte> instancesToWrite_SPan = new Span<byte>(_ptr, _byteCount);
            binaryReader.Read(instancesToWrite_SPan);
        }

        unsafe public NativeArray<t_nativeSeedData> ToNativeArray(Allocator defaultAllocator = Allocator.None)
        {
            if (_ptr != null)
            {
                byte* instance_ptr = (byte*)_ptr;
                // Element count is the byte count divided by the element size with integer
                // division: for example, 96 bytes of a 32-byte element give 3 elements. With the
                // default Allocator.None the array does not own the memory.
                NativeArray<t_nativeSeedData> nativeAgrray = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<t_nativeSeedData>(instance_ptr, _byteCount / UnsafeUtility.SizeOf<t_nativeSeedData>(), defaultAllocator);
                return nativeAgrray;
            }

            // A null pointer gives a logged error and a default array.
            IDrasarioLogger.LogError<TerrainTags>("_ptr has been already released");
            return default;
        }
    }
}
