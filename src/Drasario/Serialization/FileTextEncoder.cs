/*
 * Writes an object graph to a text file, one value per line, as the writing side of ISerializer.
 * Open creates a StreamWriter on FilePath and writes the version header. Each Serialize overload
 * then appends lines to that writer, and SerializeObject passes the serializer to the object's own
 * Serialize, so nested values appear in the order the object visits them. Close flushes and
 * releases the writer, and the SerializeAll helpers combine Open, one top-level object and Close.
 * Scalars are written as "key: value", and collections as "key: count" followed by unlabelled
 * element lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasario.Serialization
{
    /// <summary>
    /// Most overloads are virtual. The Vector2, Vector3 and Quaternion dictionary overloads call
    /// the virtual single-value overload, so overriding that overload also changes how those
    /// dictionaries are written.
    /// </summary>
    public class FileTextEncoder : ISerializer, IVersionable
    {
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

        /// <summary>
        /// FilePath starts out null and must be set before Open, or the StreamWriter constructor
        /// throws.
        /// </summary>
        public FileTextEncoder()
        {
        }

        public FileTextEncoder(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// The finalizer tries to flush whatever is still buffered if the caller never called Close.
        /// The underlying stream may already be finalized by then, so errors are ignored.
        /// </summary>
        ~FileTextEncoder()
        {
            try
            {
                Close();
            }
            catch (Exception)
            {
            }
        }

        public static bool SerializeAll<T>(string filePath, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            return SerializeAll<T>(new FileTextEncoder(filePath), ref obj, key, parentDataVersion);
        }

        public static bool SerializeAll<T>(FileTextEncoder serializer, string filePath, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            // FilePath is set only for this call and is cleared again after a normal return.
            serializer.FilePath = filePath;
            var result = SerializeAll(serializer, ref obj, key, parentDataVersion);
            serializer.FilePath = null;
            return result;
        }

        public static bool SerializeAll<T>(FileTextEncoder serializer, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            // Open returns false when a writer is already open, and in that case nothing is
            // written and false is returned.
            if (!serializer.Open())
            {
                return false;
            }
            // The top-level object goes under key after the version line, and Close then flushes
            // everything buffered to the file.
            serializer.SerializeObject<T>(ref obj, key, parentDataVersion);
            serializer.Close();
            return true;
        }

        public virtual bool Open()
        {
            // Only one writer exists per instance, so a second Open is refused rather than
            // replacing the open stream.
            if (_stream != null)
            {
                return false;
            }
            // Creating a StreamWriter from a path overwrites any existing file, so each Open
            // starts an empty file.
            _stream = new StreamWriter(_filePath);
            // VERSION is copied to a local because Serialize takes a ref parameter, and a static
            // readonly field cannot be passed by ref outside a static constructor. The file
            // therefore always begins with "version: 0".
            var version = VERSION;
            Serialize(ref version, KEY_VERSION);
            return true;
        }

        public virtual void Close()
        {
            if (_stream == null)
            {
                return;
            }
            // Flushing comes before closing so no buffered lines are lost. Setting _stream to null
            // afterwards turns a second Close into a no-op and allows a fresh Open.
            _stream.Flush();
            _stream.Close();
            _stream = null;
        }

        public byte GetCurrentVersion()
        {
            // Returns the fixed format version, the same value that Open writes as the first line.
            return VERSION;
        }

        public virtual bool IsReading()
        {
            // Reports the direction of this serializer to ISerializable code that receives it;
            // this one never reads.
            return false;
        }

        public virtual bool IsWriting()
        {
            return true;
        }

        public virtual void Serialize(ref byte val, string key)
        {
            // For example, key "hp" with value 12 writes the single line "hp: 12".
            _stream.WriteLine(FormatPrefix(key) + val);
        }

        public virtual void Serialize(ref byte[] array, string key)
        {
            // The count line tells a reader how many bare element lines follow. A null array
            // throws on Length before anything is written.
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            foreach (var e in array)
            {
                _stream.WriteLine(e);
            }
        }

        public virtual void Serialize(ref List<byte> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            foreach (var e in list)
            {
                _stream.WriteLine(e);
            }
        }

        public void Serialize(ref Dictionary<string, byte> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach (var e in map)
            {
                // Each entry takes two lines labelled with the fixed strings "key" and "value".
                // For example, {"a": 5} under "m" writes "m: 1", "key: a", "value: 5".
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                _stream.WriteLine(FormatPrefix(VALUE_STRING) + e.Value);
            }
        }

        public virtual void Serialize(ref bool val, string key)
        {
            // Booleans are written as their ToString text, "True" or "False".
            _stream.WriteLine(FormatPrefix(key) + val);
        }

        public virtual void Serialize(ref bool[] array, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            foreach (var e in array)
            {
                _stream.WriteLine(e);
            }
        }

        public virtual void Serialize(ref List<bool> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            foreach (var e in list)
            {
                _stream.WriteLine(e);
            }
        }

        public void Serialize(ref Dictionary<string, bool> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach (var e in map)
            {
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                _stream.WriteLine(FormatPrefix(VALUE_STRING) + e.Value);
            }
        }

        public virtual void Serialize(ref uint val, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + val);
        }

        public virtual void Serialize(ref uint[] array, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            foreach (var e in array)
            {
                _stream.WriteLine(e);
            }
        }

        public virtual void Serialize(ref List<uint> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            foreach (var e in list)
            {
                _stream.WriteLine(e);
            }
        }

        public void Serialize(ref Dictionary<string, uint> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach (var e in map)
            {
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                _stream.WriteLine(FormatPrefix(VALUE_STRING) + e.Value);
            }
        }

        public virtual void Serialize(ref int val, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + val);
        }

        public virtual void Serialize(ref int[] array, string key)
        {
            // For example, [3, 7] under "ids" writes "ids: 2", "3", "7". An empty array writes
            // only "ids: 0".
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            foreach (var e in array)
            {
                _stream.WriteLine(e);
            }
        }

        public virtual void Serialize(ref List<int> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            foreach (var e in list)
            {
                _stream.WriteLine(e);
            }
        }

        public void Serialize(ref Dictionary<string, int> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach (var e in map)
            {
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                _stream.WriteLine(FormatPrefix(VALUE_STRING) + e.Value);
            }
        }

        public virtual void Serialize(ref long val, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + val);
        }

        public virtual void Serialize(ref long[] array, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            foreach (var e in array)
            {
                _stream.WriteLine(e);
            }
        }

        public virtual void Serialize(ref List<long> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            foreach (var e in list)
            {
                _stream.WriteLine(e);
            }
        }

        public void Serialize(ref Dictionary<string, long> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach (var e in map)
            {
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                _stream.WriteLine(FormatPrefix(VALUE_STRING) + e.Value);
            }
        }

        public virtual void Serialize(ref float val, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + val);
        }

        public virtual void Serialize(ref float[] array, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            foreach (var e in array)
            {
                _stream.WriteLine(e);
            }
        }

        public virtual void Serialize(ref List<float> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            foreach (var e in list)
            {
                _stream.WriteLine(e);
            }
        }

        public void Serialize(ref Dictionary<string, float> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach (var e in map)
            {
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                _stream.WriteLine(FormatPrefix(VALUE_STRING) + e.Value);
            }
        }

        public virtual void Serialize(ref double val, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + val);
        }

        public virtual void Serialize(ref double[] array, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            foreach (var e in array)
            {
                _stream.WriteLine(e);
            }
        }

        public virtual void Serialize(ref List<double> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            foreach (var e in list)
            {
                _stream.WriteLine(e);
            }
        }

        public void Serialize(ref Dictionary<string, double> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach (var e in map)
            {
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                _stream.WriteLine(FormatPrefix(VALUE_STRING) + e.Value);
            }
        }

        public virtual void Serialize(ref string val, string key)
        {
            // A null string writes "key: " with nothing after it, because concatenating null
            // yields an empty string. A value that contains line breaks spans several lines.
            _stream.WriteLine(FormatPrefix(key) + val);
        }

        public virtual void Serialize(ref string[] array, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            foreach(var e in array)
            {
                // Elements carry no label, only their text, one per line.
                _stream.WriteLine(e);
            }
        }

        public virtual void Serialize(ref List<string> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            foreach (var e in list)
            {
                _stream.WriteLine(e);
            }
        }

        public void Serialize(ref Dictionary<string, string> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach (var e in map)
            {
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                _stream.WriteLine(FormatPrefix(VALUE_STRING) + e.Value);
            }
        }

        public virtual void Serialize(ref Vector2 val, string key)
        {
            // A single vector writes a header line "key:" with no value, then one line per
            // component. For example, "pos" with (1, 2) writes "pos:", "1", "2".
            _stream.WriteLine(key + ":");
            _stream.WriteLine(val.x);
            _stream.WriteLine(val.y);
        }

        public virtual void Serialize(ref Vector2[] array, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            for (int i = 0; i < array.Length; ++i)
            {
                // Array elements get no header, only their components in x, y order. Two elements
                // therefore produce five lines, including the count.
                var val = array[i];
                _stream.WriteLine(val.x);
                _stream.WriteLine(val.y);
            }
        }

        public virtual void Serialize(ref List<Vector2> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            for (int i = 0; i < list.Count; ++i)
            {
                var val = list[i];
                _stream.WriteLine(val.x);
                _stream.WriteLine(val.y);
            }
        }

        public void Serialize(ref Dictionary<string, Vector2> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach (var e in map)
            {
                var val = e.Value;
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                // Values go through the single-value overload, so each entry is "key: k", then
                // "value:", then the components. Array elements, by contrast, have no header.
                Serialize(ref val, VALUE_STRING);
            }
        }

        public virtual void Serialize(ref Vector3 val, string key)
        {
            // Components follow the header in x, y, z order.
            _stream.WriteLine(key + ":");
            _stream.WriteLine(val.x);
            _stream.WriteLine(val.y);
            _stream.WriteLine(val.z);
        }

        public virtual void Serialize(ref Vector3[] array, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            for (int i = 0; i < array.Length; ++i)
            {
                // Each element adds exactly three component lines after the count line.
                var val = array[i];
                _stream.WriteLine(val.x);
                _stream.WriteLine(val.y);
                _stream.WriteLine(val.z);
            }
        }

        public virtual void Serialize(ref List<Vector3> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            for (int i = 0; i < list.Count; ++i)
            {
                var val = list[i];
                _stream.WriteLine(val.x);
                _stream.WriteLine(val.y);
                _stream.WriteLine(val.z);
            }
        }

        public void Serialize(ref Dictionary<string, Vector3> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach(var e in map)
            {
                var val = e.Value;
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                Serialize(ref val, VALUE_STRING);
            }
        }

        public virtual void Serialize(ref Quaternion val, string key)
        {
            // Components follow the header in x, y, z, w order.
            _stream.WriteLine(key + ":");
            _stream.WriteLine(val.x);
            _stream.WriteLine(val.y);
            _stream.WriteLine(val.z);
            _stream.WriteLine(val.w);
        }

        public virtual void Serialize(ref Quaternion[] array, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            for (int i = 0; i < array.Length; ++i)
            {
                // Each element adds exactly four component lines after the count line.
                var val = array[i];
                _stream.WriteLine(val.x);
                _stream.WriteLine(val.y);
                _stream.WriteLine(val.z);
                _stream.WriteLine(val.w);
            }
        }

        public virtual void Serialize(ref List<Quaternion> list, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            for (int i = 0; i < list.Count; ++i)
            {
                var val = list[i];
                _stream.WriteLine(val.x);
                _stream.WriteLine(val.y);
                _stream.WriteLine(val.z);
                _stream.WriteLine(val.w);
            }
        }

        public void Serialize(ref Dictionary<string, Quaternion> map, string key)
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach(var e in map)
            {
                var val = e.Value;
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                Serialize(ref val, VALUE_STRING);
            }
        }

        public virtual void SerializeObject<T>(ref T val, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            // After the header line, the object writes its own fields through this serializer and
            // receives parentDataVersion unchanged.
            _stream.WriteLine(key + ":");
            val.Serialize(this, parentDataVersion);
        }

        public virtual void SerializeObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            // Elements are written back to back with no per-element header. Their boundaries come
            // only from each object writing the same sequence of fields.
            _stream.WriteLine(FormatPrefix(key) + array.Length);
            foreach (var e in array)
            {
                e.Serialize(this, parentDataVersion);
            }
        }

        public virtual void SerializeObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            _stream.WriteLine(FormatPrefix(key) + list.Count);
            foreach (var e in list)
            {
                e.Serialize(this, parentDataVersion);
            }
        }

        public void SerializeObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            _stream.WriteLine(FormatPrefix(key) + map.Count);
            foreach (var e in map)
            {
                var val = e.Value;
                // Each entry is a "key: k" line followed directly by the fields the object writes.
                _stream.WriteLine(FormatPrefix(KEY_STRING) + e.Key);
                val.Serialize(this, parentDataVersion);
            }

        }

        public void SerializeScriptableObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            // Delegates to SerializeObjects, so scriptable objects use exactly the same text
            // layout as other serializable objects.
            SerializeObjects(ref array, key, parentDataVersion);
        }

        public void SerializeScriptableObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            SerializeObjects(ref list, key, parentDataVersion);
        }

        public void SerializeScriptableObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            SerializeObjects(ref map, key, parentDataVersion);
        }

        private string FormatPrefix(string key)
        {
            // The separator includes a space. The vector and object headers instead use key + ":"
            // with no space and no value.
            return key + ": ";
        }

        public void Serialize(ref Span<byte> val, string key)
        {
            // Byte spans always throw NotSupportedException here, and nothing is written.
            throw new NotSupportedException();
        }

        public void Serialize(ref Span<char> val, string key)
        {
            // The characters are written raw, with no key and no line terminator, so they join the
            // next write on the same line.
            _stream.Write(val);
        }

        /// <summary>
        /// The format version, written by Open and returned by GetCurrentVersion.
        /// </summary>
        private static readonly byte VERSION = 0;

        private static readonly string KEY_VERSION = "version";
        /// <summary>
        /// Fixed labels for dictionary entries; they are the same for every dictionary, whatever
        /// its own key.
        /// </summary>
        private static readonly string KEY_STRING = "key";
        private static readonly string VALUE_STRING = "value";

        /// <summary>
        /// Non-null only between Open and Close. Any Serialize call outside that window throws
        /// NullReferenceException on the null writer.
        /// </summary>
        private TextWriter _stream;
        private string _filePath;
    }
}
