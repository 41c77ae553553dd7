using Drasario.Serialization;
using System;
using System.IO;
using BinaryWriter = Drasario.Serialization.BinaryWriter;

namespace Drasario.Streaming.BigFile
{
    // This class is used to serialize data to or from a common big file. To avoid accessing a shattered file, which creates many files with large empty spaces,
    // we can instead use a unique big file containing data from all objects merged together. The absolute offset of our data in this case is accessed through
    // the TOC big file. 
    public class BigFileMonolithicAccess : IBigFileDataStorageAccess
    {
        // Start and size of the data belonging to an object in the unique BigFile
        long _offsetInFile;
        long _dataSize;

        // File stream are saved during write or read operations
        FileStream _fileStream;
        BinaryWriter _binaryWriter;
        BinaryReader _binaryReader;

        public long OffsetInFile { get => _offsetInFile; }

        /// <summary>
        /// Offset and size are read from the TOC, and the bytes live in the shared
        /// "&lt;Name&gt;.bgf" under the monolithic root.
        /// </summary>
        public BigFileMonolithicAccess(IBigFileData owner) : base(owner) { }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            serializer.Serialize(ref _offsetInFile, "Offset");
            serializer.Serialize(ref _dataSize, "Size");
        }

        /// <summary>
        /// Every object in the BigFile shares one stream and one reader, so access is positional.
        /// The reader is only valid until the next StartReadAccess on the same BigFile moves the
        /// stream.
        /// </summary>
        public override BinaryReader StartReadAccess()
        {
            BigFile bigFile = this._bigFileData.Owner.Owner;

            // Single read-only file stream open
            if (bigFile.UniqueReadOnlyFileStream == null)
            {
                var filePath = bigFile.BigFileMonolithicRootDir + "/" + bigFile.Name + ".bgf";
                bigFile.UniqueReadOnlyFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            }

            // Move the read-only stream pointer to this object offset
            bigFile.UniqueReadOnlyFileStream.Seek(this.OffsetInFile, SeekOrigin.Begin);

            // Single read-only binary reader
            if (bigFile.UniqueBinaryReader == null)
            {
                bigFile.UniqueBinaryReader = new BinaryReader(bigFile.UniqueReadOnlyFileStream);
            }

            return bigFile.UniqueBinaryReader;
        }

        public override long GetDataSize()
        {
            return _dataSize;
        }

        /// <summary>
        /// The shared stream and reader belong to the BigFile, so they are not closed here.
        /// </summary>
        public override void StopReadAccess()
        {
            // Nothing to do
        }

        /// <summary>
        /// Opens in Append mode, so each object's data is added after the data already in the file.
        /// </summary>
        FileStream StartMonolithicWriteAccess()
        {
            // A new BigFile is created and every object part of this BigFile is serialized to this one
            Directory.CreateDirectory(_bigFileData.Owner.Owner.BigFileMonolithicRootDir);
            return new FileStream(_bigFileData.Owner.Owner.BigFileMonolithicRootDir + "/" + _bigFileData.Owner.Owner.Name + ".bgf", FileMode.Append, FileAccess.Write);
        }

        void StopMonolithicWriteAccess(ref FileStream fileStream)
        {
            fileStream.Close();
            fileStream = null;
        }

        /// <summary>
        /// The stream is owned by the caller, who must release it through StopMonolithicReadAccess.
        /// </summary>
        public FileStream StartMonolithicReadAccess(long offsetInFile)
        {
            // We don't read data through the TOC file contrary to the serialization operations so a new read stream needs to be opened every time
            FileStream fileStream = new FileStream(_bigFileData.Owner.Owner.BigFileMonolithicRootDir + "/" + _bigFileData.Owner.Owner.Name + ".bgf", FileMode.Open, FileAccess.Read);
            fileStream.Seek(offsetInFile, SeekOrigin.Begin);
            return fileStream;
        }

        public void StopMonolithicReadAccess(ref FileStream fileStream)
        {
            fileStream.Close();
            fileStream = null;
        }
    }
}
