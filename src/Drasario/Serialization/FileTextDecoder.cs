/*
 * Reads a serialized object back from a text file by joining a file path to the reading machinery
 * inherited from TextDecoder. Open creates a StreamReader on FilePath and reads the version entry
 * into _currentVersion at once. The SerializeAll helpers then call Open, read one named object and
 * call Close.
 */
using System.IO;

namespace Drasario.Serialization
{
    public sealed class FileTextDecoder : TextDecoder
    {
        public override string Data
        {
            // The getter always returns an empty string and the setter discards its value.
            get
            {
                return "";
            }
            set
            {
            }
        }

        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
            }
        }

        public FileTextDecoder()
        {
        }

        public FileTextDecoder(string filePath)
        {
            _filePath = filePath;
        }

        ~FileTextDecoder()
        {
            Close();
        }

        public static bool SerializeAll<T>(string filePath, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            return SerializeAll<T>(new FileTextDecoder(filePath), ref obj, key, parentDataVersion);
        }

        public static bool SerializeAll<T>(FileTextDecoder serializer, string filePath, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            // FilePath is set only for this call and is cleared again after a normal return.
            serializer.FilePath = filePath;
            bool result = SerializeAll<T>(serializer, ref obj, key, parentDataVersion);
            serializer.FilePath = null;
            return result;
        }

        public static bool SerializeAll<T>(FileTextDecoder serializer, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            // Open returns false when a stream is already open, and then nothing is read.
            if (!serializer.Open())
            {
                return false;
            }
            try
            {
                serializer.SerializeObject(ref obj, key, parentDataVersion);
            }
            finally
            {
                // The finally block closes the file even when reading the object throws, and the
                // exception still propagates.
                serializer.Close();
            }
            return true;
        }

        public override bool Open()
        {
            if (_stream != null)
            {
                return false;
            }
            _stream = new StreamReader(_filePath);
            try
            {
                // The version header is read before any caller data, matching FileTextEncoder,
                // which writes it as the first line.
                Serialize(ref _currentVersion, KEY_VERSION);
            }
            catch
            {
                // A failed header read closes the stream before rethrowing the original exception.
                Close();
                throw;
            }
            return true;
        }

        private string _filePath;
    }
}
