/*
 * Stores one tree node's data in its own file, found by joining the big file's shattered root
 * directory with a relative path that is kept in the TOC. Each Start call opens a stream and a
 * wrapper and keeps them in fields. GetDataSize reads the length of that open stream. The matching
 * Stop call closes both and clears the fields, so size queries only work between a Start and its
 * Stop.
 */
using Drasario.Common;
using Drasario.Serialization;
using System.IO;
using BinaryWriter = Drasario.Serialization.BinaryWriter;

namespace Drasario.Streaming.BigFile
{
    public class BigFileShatteredAccess : IBigFileDataStorageAccess 
    {
        private string _relativeFilePath;
        private FileStream _fileStream;
        private BinaryWriter _binaryWriter;
        private BinaryReader _binaryReader;

        public string RelativeFilePath { get => _relativeFilePath; }

        /// <summary>
        /// relativeFilePath defaults to null; it is then filled when Serialize reads the stored
        /// path.
        /// </summary>
        public BigFileShatteredAccess(IBigFileData bigFileData, string relativeFilePath = null) : base(bigFileData)
        { 
            _relativeFilePath = relativeFilePath;
        }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);

            // Serialize shattered file path
            serializer.Serialize(ref _relativeFilePath, "FilePath");           
        }

        public override BinaryWriter StartWriteAccess()
        {
            base.StartWriteAccess();

            // The root and the relative path are joined by plain string concatenation, so the
            // separator between them has to come from one of the two strings.
            string filePath = _bigFileData.Owner.Owner.BigFileShatteredRootDir + _relativeFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            // Clears any read-only attribute first, so that FileMode.Create can truncate a file
            // that already exists.
            FileUtils.RemoveReadOnly(filePath, false);

            _fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            _binaryWriter = new BinaryWriter(_fileStream);
            return _binaryWriter;
        }

        public override void StopWriteAccess()
        {
            base.StopWriteAccess();
            _binaryWriter.Close();
            _binaryWriter = null;
            _fileStream.Close();
            _fileStream = null;
        }

        public override BinaryReader StartReadAccess()
        {
            base.StartReadAccess();

            string filePath = _bigFileData.Owner.Owner.BigFileShatteredRootDir + this.RelativeFilePath;

            // A missing file is logged and null is returned without opening a stream, so the
            // stream fields that GetDataSize and StopReadAccess use stay null.
            if (!File.Exists(filePath))
            {
                IDrasarioLogger.LogError<StreamingTags.BigFileTags>(GetType().Name, $"File missing: {filePath}");
                return null;
            }

            _fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            _binaryReader = new BinaryReader(_fileStream);
            return _binaryReader;
        }

        public override long GetDataSize()
        {
            return _fileStream.Length;
        }

        public override void StopReadAccess()
        {
            base.StopReadAccess();
            _binaryReader.Close();
            _binaryReader = null;
            _fileStream.Close();
            _fileStream = null;
        }
    }
}
