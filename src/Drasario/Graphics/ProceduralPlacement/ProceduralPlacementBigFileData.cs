/*
 * A big file data node for procedural placement that serializes the counts and byte layout of one
 * blob. The blob packs layer descriptions, layers and prefabs back to back.
 * ProceduralPlacementDataHeader.Create computes the layout from the counts. FromBytePtr and
 * ToBytePtr map the three arrays from or into a buffer of header.totalSize bytes using those
 * offsets.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Serialization;
using Drasario.Streaming.BigFile;

namespace Drasario.Graphics.ProceduralPlacement
{
    public class ProceduralPlacementBigFileData : IBigFileData
    {
        

        public ProceduralPlacementBigFileData(IBigFileTreeNode owner) : base(owner)
        {
        }

        /// <summary>
        /// Creates a new tree node with the given big file as owner.
        /// </summary>
        public ProceduralPlacementBigFileData(BigFile owner) : base(new ProceduralPlacementBigFileTreeNode(owner))
        {
        }

        public ProceduralPlacementBigFileData() : base(null)
        {
        }
        /// <summary>
        /// Writing and reading must use the same field order; only counts and offsets are stored
        /// here, not the array contents.
        /// </summary>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            serializer.Serialize(ref desc.layerCount, "layerCount");
            serializer.Serialize(ref desc.prefabCount, "prefabCount");

            serializer.Serialize(ref header.layerDescriptionOffset, "layerDescriptionOffset");
            serializer.Serialize(ref header.layerOffset, "layerOffset");
            serializer.Serialize(ref header.prefabOffset, "prefabOffset");
            serializer.Serialize(ref header.totalSize, "totalSize");
        }
        public struct ProceduralPlacementDataHeader
        {
            public int          layerDescriptionOffset;
            public int          layerOffset;
            public int          prefabOffset;
            public int          totalSize;
            
            /// <summary>
            /// Lays the arrays out back to back with no padding between them. With hypothetical
            /// element sizes of 16, 32 and 8 bytes, layerCount 2 and prefabCount 3 give offsets 0,
            /// 32 and 96 and a totalSize of 120.
            /// </summary>
            public static ProceduralPlacementDataHeader Create(ProceduralPlacementDataDescription desc)
            {
                ProceduralPlacementDataHeader   header;
                ulong  currentOffset = 0;
                header.layerDescriptionOffset = (int)GetOffset<ProceduralPlacementLayerDescription>((uint)desc.layerCount, ref currentOffset);
                header.layerOffset            = (int)GetOffset<ProceduralPlacementLayer>           ((uint)desc.layerCount, ref currentOffset);
                header.prefabOffset           = (int)GetOffset<ProceduralPlacementPrefab>          ((uint)desc.prefabCount, ref currentOffset);
                header.totalSize              = (int)GetOffset<byte>(0, ref currentOffset);
                return header;
            }
            /// <summary>
            /// Returns the offset before advancing it, so a count of 0 reads the current end, which
            /// Create uses as totalSize.
            /// </summary>
            private static ulong GetOffset<T>(uint count, ref ulong offset) where T : unmanaged
            {
                var currentOffset = offset;
                offset += count * (ulong)UnsafeUtility.SizeOf<T>();
                return currentOffset;
            }
        }
        public ProceduralPlacementDataDescription               desc;
        public ProceduralPlacementDataHeader                    header;
        public static string GetShatteredFilePath(in ProceduralPlacementBigFileData data)
        {
            // The explicit cast throws unless the storage access is shattered, so this works only
            // for shattered storage.
            return ((BigFileShatteredAccess)data._bigFileDataStorageAccess).RelativeFilePath;
        }

        public unsafe static bool FromBytePtr(in ProceduralPlacementDataDescription desc, in ProceduralPlacementDataHeader header, byte* dataPtr, ref ProceduralPlacementData data)
        {
            // The &= keeps evaluating, so all three arrays are attempted even after a failure, and
            // the result is true only if all succeed. totalSize is passed as the buffer size for
            // each array.
            bool bOk = true;
            bOk &= GraphicsUnsafeUtility.GetFromByte(out data.layerDescriptions, (uint)desc.layerCount,  dataPtr, (ulong)header.layerDescriptionOffset, (uint)header.totalSize);
            bOk &= GraphicsUnsafeUtility.GetFromByte(out data.layers,            (uint)desc.layerCount,  dataPtr, (ulong)header.layerOffset,            (uint)header.totalSize);
            bOk &= GraphicsUnsafeUtility.GetFromByte(out data.prefabs,           (uint)desc.prefabCount, dataPtr, (ulong)header.prefabOffset,           (uint)header.totalSize);
            return bOk;
        }
        /// <summary>
        /// Mirror of FromBytePtr that copies the three arrays into dataPtr at the header offsets,
        /// with the same all-must-succeed result.
        /// </summary>
        private unsafe static bool ToBytePtr(in ProceduralPlacementData data, in ProceduralPlacementDataDescription desc, in ProceduralPlacementDataHeader header, byte* dataPtr)
        {
            bool bOk = true;
            bOk &= GraphicsUnsafeUtility.CopyToByte(data.layerDescriptions, (uint)desc.layerCount,  dataPtr, (ulong)header.layerDescriptionOffset, (uint)header.totalSize);
            bOk &= GraphicsUnsafeUtility.CopyToByte(data.layers,            (uint)desc.layerCount,  dataPtr, (ulong)header.layerOffset           , (uint)header.totalSize);
            bOk &= GraphicsUnsafeUtility.CopyToByte(data.prefabs,           (uint)desc.prefabCount, dataPtr, (ulong)header.prefabOffset          , (uint)header.totalSize);
            return bOk;
        }
    }
}
