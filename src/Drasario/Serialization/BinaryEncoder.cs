/*
 * Writes values into a binary stream through a SerializationWriter, acting as the write side of
 * ISerializer: IsReading is false, IsWriting is true, and key arguments are never written except
 * as dictionary keys. A caller first opens the encoder, which builds the writer from Buffer if set
 * or else from Capacity and writes the format version byte. The caller then serializes values, and
 * takes ToArray before Close drops the writer. The static SerializeAll overloads run that whole
 * sequence for one ISerializable root. Each collection is written as a count followed by its
 * elements, dictionaries as key-then-value pairs, and Unity vectors and quaternions as their float
 * components.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Serialization
{
    public class BinaryEncoder : ISerializer, IVersionable
    {
        /// <summary>
        /// Non-null only between Open and Close. Every Serialize overload writes through it, so
        /// calling one before Open throws NullReferenceException.
        /// </summary>
        private SerializationWriter _writer;

        /// <summary>
        /// Format version that Open writes before anything the caller serializes, and that
        /// GetCurrentVersion returns. It is separate from the parentDataVersion handed to objects.
        /// </summary>
        private static readonly byte VERSION = 0;

        private static readonly string KEY_VERSION = "version";

        /// <summary>
        /// Initial size given to SerializationWriter when no Buffer is set. Open ignores it while
        /// _buffer is non-null.
        /// </summary>
        private int _capacity;

        /// <summary>
        /// When non-null at Open, the writer is built over this array instead of from Capacity.
        /// </summary>
        private byte[] _buffer;

        public int Capacity
        {
            get => _capacity;
            set => _capacity = value;
        }

        public byte[] Buffer
        {
            get => _buffer;
            set => _buffer = value;
        }

        public BinaryEncoder()
        {
        }

        public BinaryEncoder(int capacity)
        {
            _capacity = capacity;
        }

        public BinaryEncoder(byte[] data)
        {
            _buffer = data;
        }

        /// <summary>
        /// Wraps a new encoder over buffer and runs the open, serialize, copy, close sequence. A
        /// fresh encoder has no writer yet, so Open succeeds here.
        /// </summary>
        public static bool SerializeAll<T>(byte[] buffer, ref T obj, string key, out byte[] output,
            byte parentDataVersion = 0)
            where T : ISerializable
        {
            return SerializeAll(new BinaryEncoder(buffer), ref obj, key, out output, parentDataVersion);
        }

        /// <summary>
        /// Same sequence as the buffer overload, but the writer is sized from capacity.
        /// </summary>
        public static bool SerializeAll<T>(int capacity, ref T obj, string key, out byte[] output,
            byte parentDataVersion = 0)
            where T : ISerializable
        {
            return SerializeAll(new BinaryEncoder(capacity), ref obj, key, out output, parentDataVersion);
        }

        /// <summary>
        /// Lends buffer to an existing encoder for one call and resets Buffer to null afterwards,
        /// so a later Open on the same encoder falls back to Capacity. The reset also happens when
        /// Open fails.
        /// </summary>
        public static bool SerializeAll<T>(BinaryEncoder serializer, byte[] buffer, ref T obj, string key,
            out byte[] output, byte parentDataVersion = 0) where T : ISerializable
        {
            serializer.Buffer = buffer;
            var s = SerializeAll(serializer, ref obj, key, out output, parentDataVersion);
            serializer.Buffer = null;
            return s;
        }

        /// <summary>
        /// Unlike the buffer overload, the new Capacity stays set after the call. It has no effect
        /// while the encoder still holds a Buffer, because Open prefers the buffer.
        /// </summary>
        public static bool SerializeAll<T>(BinaryEncoder serializer, int capacity, ref T obj, string key,
            out byte[] output, byte parentDataVersion = 0) where T : ISerializable
        {
            serializer.Capacity = capacity;
            return SerializeAll(serializer, ref obj, key, out output, parentDataVersion);
        }

        public static bool SerializeAll<T>(BinaryEncoder serializer, ref T obj, string key, out byte[] output,
            byte parentDataVersion = 0) where T : ISerializable
        {
            // Open fails when the encoder already has a writer, for example during another
            // SerializeAll on the same instance. Output is then null and nothing is written.
            if (!serializer.Open())
            {
                output = null;
                return false;
            }

            // The root object writes its own fields by calling back into this encoder's Serialize
            // overloads.
            serializer.SerializeObject(ref obj, key, parentDataVersion);

            // ToArray must come before Close, because Close sets _writer to null and ToArray reads
            // through it.
            output = serializer.ToArray();
            serializer.Close();
            return true;
        }

        public bool Open()
        {
            // A second Open without Close returns false and leaves the current writer and its data
            // untouched.
            if (_writer != null)
            {
                return false;
            }

            if (_buffer != null)
            {
                _writer = new SerializationWriter(_buffer);
            }
            else
            {
                _writer = new SerializationWriter(_capacity);
            }

            // Copied to a local because Serialize takes its value by ref, and a static readonly
            // field cannot be passed by ref here.
            var version = VERSION;
            Serialize(ref version, KEY_VERSION);
            return true;
        }

        public void Close()
        {
            // Close with no open writer does nothing, so repeated calls are harmless.
            if (_writer == null)
            {
                return;
            }

            _writer.Close();
            _writer = null;
        }

        public byte GetCurrentVersion()
        {
            return VERSION;
        }

        public bool IsReading()
        {
            return false;
        }

        public bool IsWriting()
        {
            return true;
        }

        /// <summary>
        /// Scalars go straight to the matching Write overload of SerializationWriter. Every scalar
        /// overload ignores key.
        /// </summary>
        public void Serialize(ref byte val, string key)
        {
            _writer.Write(val);
        }

        public void Serialize(ref byte[] array, string key)
        {
            // The length prefix tells a reader how many raw bytes follow. The bytes are then
            // handed over in one block call rather than element by element.
            var length = array.Length;
            _writer.Write(length);
            _writer.Write(array, 0, length);
        }

        public void Serialize(ref List<byte> list, string key)
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i]);
            }
        }

        /// <summary>
        /// Entries follow the dictionary's enumeration order: the entry count first, then each key
        /// string followed by its value. Every Dictionary overload below uses this same layout.
        /// </summary>
        public void Serialize(ref Dictionary<string, byte> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                _writer.Write(kvp.Key);
                _writer.Write(kvp.Value);
            }
        }

        public void Serialize(ref bool val, string key)
        {
            _writer.Write(val);
        }

        public void Serialize(ref bool[] array, string key)
        {
            // A null array throws NullReferenceException at Length before any byte is written. An
            // empty one writes only the count 0.
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                _writer.Write(array[i]);
            }
        }

        public void Serialize(ref List<bool> list, string key)
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i]);
            }
        }

        public void Serialize(ref Dictionary<string, bool> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                _writer.Write(kvp.Key);
                _writer.Write(kvp.Value);
            }
        }

        public void Serialize(ref uint val, string key)
        {
            _writer.Write(val);
        }

        public void Serialize(ref uint[] array, string key)
        {
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                _writer.Write(array[i]);
            }
        }

        public void Serialize(ref List<uint> list, string key)
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i]);
            }
        }

        public void Serialize(ref Dictionary<string, uint> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                _writer.Write(kvp.Key);
                _writer.Write(kvp.Value);
            }
        }

        public void Serialize(ref int val, string key)
        {
            _writer.Write(val);
        }

        public void Serialize(ref int[] array, string key)
        {
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                _writer.Write(array[i]);
            }
        }

        public void Serialize(ref List<int> list, string key)
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i]);
            }
        }

        public void Serialize(ref Dictionary<string, int> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                _writer.Write(kvp.Key);
                _writer.Write(kvp.Value);
            }
        }

        public void Serialize(ref long val, string key)
        {
            _writer.Write(val);
        }

        public void Serialize(ref long[] array, string key)
        {
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                _writer.Write(array[i]);
            }
        }

        public void Serialize(ref List<long> list, string key)
        {
            long count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i]);
            }
        }

        public void Serialize(ref Dictionary<string, long> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                _writer.Write(kvp.Key);
                _writer.Write(kvp.Value);
            }
        }

        public void Serialize(ref float val, string key)
        {
            _writer.Write(val);
        }

        public void Serialize(ref float[] array, string key)
        {
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                _writer.Write(array[i]);
            }
        }

        public void Serialize(ref List<float> list, string key)
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i]);
            }
        }

        public void Serialize(ref Dictionary<string, float> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                _writer.Write(kvp.Key);
                _writer.Write(kvp.Value);
            }
        }

        public void Serialize(ref double val, string key)
        {
            _writer.Write(val);
        }

        public void Serialize(ref double[] array, string key)
        {
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                _writer.Write(array[i]);
            }
        }

        public void Serialize(ref List<double> list, string key)
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i]);
            }
        }

        public void Serialize(ref Dictionary<string, double> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                _writer.Write(kvp.Key);
                _writer.Write(kvp.Value);
            }
        }

        public void Serialize(ref string val, string key)
        {
            _writer.Write(val);
        }

        public void Serialize(ref string[] array, string key)
        {
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                _writer.Write(array[i]);
            }
        }

        public void Serialize(ref List<string> list, string key)
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i]);
            }
        }

        public void Serialize(ref Dictionary<string, string> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                _writer.Write(kvp.Key);
                _writer.Write(kvp.Value);
            }
        }

        /// <summary>
        /// Written as two floats, x then y, with no count or type marker, so a reader must know the
        /// type in advance.
        /// </summary>
        public void Serialize(ref Vector2 val, string key)
        {
            _writer.Write(val.x);
            _writer.Write(val.y);
        }

        public void Serialize(ref Vector2[] array, string key)
        {
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                _writer.Write(array[i].x);
                _writer.Write(array[i].y);
            }
        }

        public void Serialize(ref List<Vector2> list, string key)
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i].x);
                _writer.Write(list[i].y);
            }
        }

        /// <summary>
        /// Each value goes through Serialize(ref Vector2), so an entry is the key string followed
        /// by the same two floats an inline Vector2 produces. The map key is passed as that call's
        /// key, which it ignores.
        /// </summary>
        public void Serialize(ref Dictionary<string, Vector2> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                var item = kvp.Key;
                var val = kvp.Value;
                _writer.Write(item);
                Serialize(ref val, item);
            }
        }

        /// <summary>
        /// Three floats in x, y, z order.
        /// </summary>
        public void Serialize(ref Vector3 val, string key)
        {
            _writer.Write(val.x);
            _writer.Write(val.y);
            _writer.Write(val.z);
        }

        public void Serialize(ref Vector3[] array, string key)
        {
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                _writer.Write(array[i].x);
                _writer.Write(array[i].y);
                _writer.Write(array[i].z);
            }
        }

        public void Serialize(ref List<Vector3> list, string key)
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i].x);
                _writer.Write(list[i].y);
                _writer.Write(list[i].z);
            }
        }

        public void Serialize(ref Dictionary<string, Vector3> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                var item = kvp.Key;
                var val = kvp.Value;
                _writer.Write(item);
                Serialize(ref val, item);
            }
        }

        /// <summary>
        /// Four floats in x, y, z, w order. A reader rebuilding the quaternion must take w fourth.
        /// </summary>
        public void Serialize(ref Quaternion val, string key)
        {
            _writer.Write(val.x);
            _writer.Write(val.y);
            _writer.Write(val.z);
            _writer.Write(val.w);
        }

        public void Serialize(ref Quaternion[] array, string key)
        {
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                _writer.Write(array[i].x);
                _writer.Write(array[i].y);
                _writer.Write(array[i].z);
                _writer.Write(array[i].w);
            }
        }

        public void Serialize(ref List<Quaternion> list, string key)
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                _writer.Write(list[i].x);
                _writer.Write(list[i].y);
                _writer.Write(list[i].z);
                _writer.Write(list[i].w);
            }
        }

        public void Serialize(ref Dictionary<string, Quaternion> map, string key)
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                var item = kvp.Key;
                var val = kvp.Value;
                _writer.Write(item);
                Serialize(ref val, item);
            }
        }

        /// <summary>
        /// No count or marker is written for the object itself. Its own Serialize method decides
        /// every byte, using this encoder and the given version.
        /// </summary>
        public void SerializeObject<T>(ref T val, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            val.Serialize(this, parentDataVersion);
        }

        /// <summary>
        /// After the length, each element serializes itself with the same parentDataVersion. The
        /// new() constraint plays no part when writing. A null element of a reference type throws
        /// NullReferenceException when its Serialize is called.
        /// </summary>
        public void SerializeObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            var length = array.Length;
            _writer.Write(length);
            for (var i = 0; i < length; i++)
            {
                array[i].Serialize(this, parentDataVersion);
            }
        }

        /// <summary>
        /// Same layout as the array overload: the count, then each element's own bytes in list
        /// order.
        /// </summary>
        public void SerializeObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            var count = list.Count;
            _writer.Write(count);
            for (var i = 0; i < count; i++)
            {
                list[i].Serialize(this, parentDataVersion);
            }
        }

        public void SerializeObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            var count = map.Count;
            _writer.Write(count);
            foreach (var kvp in map)
            {
                var item = kvp.Key;
                var val = kvp.Value;
                _writer.Write(item);
                // The version argument is passed on, so map values get the version the caller
                // supplied.
                SerializeObject(ref val, item, parentDataVersion);
            }
        }

        /// <summary>
        /// This overload writes no count of its own before handing the span to WriteReadOnlySpan.
        /// </summary>
        public void Serialize(ref Span<byte> val, string key)
        {
            _writer.WriteReadOnlySpan(val);
        }

        /// <summary>
        /// Char spans are rejected with NotSupportedException instead of being written.
        /// </summary>
        public void Serialize(ref Span<char> val, string key)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Scriptable objects use exactly the SerializeObjects layout. The ScriptableObject
        /// constraint adds no bytes.
        /// </summary>
        public void SerializeScriptableObjects<T>(ref T[] array, string key, byte parentDataVersion = 0)
            where T : ScriptableObject, ISerializable, new()
        {
            SerializeObjects(ref array, key, parentDataVersion);
        }

        public void SerializeScriptableObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0)
            where T : ScriptableObject, ISerializable, new()
        {
            SerializeObjects(ref list, key, parentDataVersion);
        }

        public void SerializeScriptableObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0)
            where T : ScriptableObject, ISerializable, new()
        {
            SerializeObjects(ref map, key, parentDataVersion);
        }

        /// <summary>
        /// Returns the writer's output so far. It works only while the encoder is open, since
        /// _writer is null before Open and after Close.
        /// </summary>
        public byte[] ToArray()
        {
            return _writer.ToArray();
        }
    }
}
