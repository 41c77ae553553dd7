using Drasario.Serialization;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Description parameters of a texture that is stored inside a <see cref="TextureBigFile"/>.
    /// </summary>
    public class TextureBigFileData : IBigFileData
    {
        /// <summary>
        /// The settings of a texture.
        /// </summary>
        public Description description;
        /// <summary>
        /// Lazily created on first request in shattered mode, then shared by every request for this
        /// texture.
        /// </summary>
        public TextureBigFile.FileHandle fileHandle;
        /// <summary>
        /// Cached by TextureBigFile.GetMipChainSize; it is 0 until first computed and is not
        /// serialized.
        /// </summary>
        public uint mipChainSize;

        /// <summary>
        /// The hash of the 2D source texture data that was originally imported.
        /// </summary>
        public Hash128 SrcHash => _sourceDataHash;

        /// <summary>
        /// <see cref="TextureBigFileData"/> constructor
        /// </summary>
        /// <inheritdoc cref="TextureBigFileData(BigFile)"/>
        public TextureBigFileData(IBigFileTreeNode owner)
            : base(owner)
        { }

        /// <summary>
        /// <see cref="TextureBigFileData"/> constructor
        /// </summary>
        /// <param name="owner"> The interface that owns the data. </param>
        public TextureBigFileData(BigFile owner)
            : base(new TextureBigFileTreeNode(owner))
        { }

        ///<inheritdoc/>
        public TextureBigFileData()
            : base(null)
        { }

        ///<inheritdoc/>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The base fields come first, and the order of the fields that follow is the stored
            // layout, so reading and writing must match.
            base.Serialize(serializer, parentDataVersion);

            serializer.Serialize(ref description.width, "Width");
            serializer.Serialize(ref description.height, "Height");
            serializer.Serialize(ref description.mipCount, "MipCount");
            // The format is stored through an int; when reading, the value read is cast back into
            // the enum.
            int intFormat = (int)description.graphicsFormat;
            serializer.Serialize(ref intFormat, "GraphicsFormat");
            if (serializer.IsReading())
            {
                description.graphicsFormat = (GraphicsFormat)intFormat;
            }
        }

        /// <summary>
        /// Valid only in shattered mode; in other modes the cast throws.
        /// </summary>
        public static string GetShatteredFilePath(in TextureBigFileData data)
        {
            return ((BigFileShatteredAccess)data._bigFileDataStorageAccess).RelativeFilePath;
        }

        /// <summary>
        /// Valid only in monolithic mode; it gives the entry's start offset within the single file.
        /// </summary>
        public static long GetMonolithicFileOffset(in TextureBigFileData data)
        {
            return ((BigFileMonolithicAccess)data._bigFileDataStorageAccess).OffsetInFile;
        }

        #region TextureBigFileData Struct

        /// <summary>
        /// TextureBigFileData description.
        /// </summary>
        public struct Description
        {
            /// <summary>
            /// The width of the texture.
            /// </summary>
            public int width;
            /// <summary>
            /// The height of the texture.
            /// </summary>
            public int height;
            /// <summary>
            /// The number of mipmap levels to store in the big file.
            /// </summary>
            public int mipCount;
            /// <summary>
            /// The graphics format of the texture.
            /// </summary>
            public GraphicsFormat graphicsFormat;
        }

        #endregion
    }
}
