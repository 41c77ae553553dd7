using Unity.Collections;
using Drasario.Serialization;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Description parameters of a reflection probe that is stored inside a <see cref="TextureCubeBigFile"/>.
    /// </summary>
    public class TextureCubeBigFileData : IBigFileData
    {
        /// <summary>
        /// The settings of a reflection probe.
        /// </summary>
        public Description description;
        /// <summary>
        /// Lazily created on first request for this entry in shattered mode, then reused so every
        /// request for the same probe shares one async handle.
        /// </summary>
        public TextureCubeBigFile.FileHandle fileHandle;

        /// <summary>
        /// The hash of the 2D source texture data that was originally imported.
        /// </summary>
        public Hash128 SrcHash => _sourceDataHash;

        /// <summary>
        /// <see cref="TextureCubeBigFileData"/> constructor
        /// </summary>
        /// <inheritdoc cref="TextureCubeBigFileData(BigFile)"/>
        public TextureCubeBigFileData(IBigFileTreeNode owner)
            : base(owner)
        { }

        /// <summary>
        /// <see cref="TextureCubeBigFileData"/> constructor
        /// </summary>
        /// <param name="owner"> The interface that owns the data. </param>
        public TextureCubeBigFileData(BigFile owner)
            : base(new TextureCubeBigFileTreeNode(owner))
        { }

        ///<inheritdoc/>
        public TextureCubeBigFileData()
            : base(null)
        { }

        ///<inheritdoc/>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The base fields are read or written first, so the order of the fields below is part
            // of the stored layout and must stay the same for reading and writing.
            base.Serialize(serializer, parentDataVersion);
            serializer.Serialize(ref description.size, "size");
            serializer.Serialize(ref description.mipCount, "MipCount");
            // The format goes through an int because the serializer takes an int reference; when
            // writing it carries the current value, and when reading it is cast back below.
            int intFormat = (int)description.graphicsFormat;
            serializer.Serialize(ref intFormat, "GraphicsFormat");
            if (serializer.IsReading())
            {
                description.graphicsFormat = (GraphicsFormat)intFormat;
            }
        }

        /// <summary>
        /// Only valid when the entry was loaded in shattered mode; in any other mode the cast
        /// throws.
        /// </summary>
        public static string GetShatteredFilePath(in TextureCubeBigFileData data)
        {
            return ((BigFileShatteredAccess)data._bigFileDataStorageAccess).RelativeFilePath;
        }

        /// <summary>
        /// Only valid when the entry was loaded in monolithic mode; the offset is where this
        /// entry's data begins inside the single file.
        /// </summary>
        public static long GetMonolithicFileOffset(in TextureCubeBigFileData data)
        {
            return ((BigFileMonolithicAccess)data._bigFileDataStorageAccess).OffsetInFile;
        }

        #region ReflectionProbeBigFileData Struct

        /// <summary>
        /// ReflectionProbeBigFileData description.
        /// </summary>
        public struct Description
        {
            /// <summary>
            /// The resolution of the texture.
            /// </summary>
            public int size;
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
