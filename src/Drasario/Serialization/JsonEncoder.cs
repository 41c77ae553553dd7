/*
 * Builds a JSON text by walking ISerializable objects that push their own members into this
 * encoder as key/value pairs. A run opens a JsonTextWriter over a StringWriter, wraps everything
 * in one root object whose first member is the encoder's version, lets the target object write
 * itself under a key, closes the root and returns the accumulated text. The static SerializeAll
 * overloads each build or configure an encoder and funnel into one core overload that opens,
 * writes and closes. The per-type Serialize methods all assume an open writer positioned inside an
 * object, so they may only run between BeginRootObject and EndRootObject. For example, an object
 * that writes byte 3 under "hp", encoded under key "player", yields
 * {"version":0,"player":{"hp":3}} when unindented.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace Drasario.Serialization
{
    /// <summary>
    /// An ergonomic, robust, versioned encoding system.
    /// </summary>
    public sealed class JsonEncoder : ISerializer, IVersionable
    {
        /// <summary>
        /// Written as the first member of every root object and returned by GetCurrentVersion, so
        /// both report the same number.
        /// </summary>
        private static readonly byte   VERSION     = 0;
        private static readonly string KEY_VERSION = "version";

        /// <summary>
        /// Both exist only between Open and Close; a null _writer is the closed state that Open and
        /// the instance SerializeAll test for.
        /// </summary>
        private StringWriter      _sw;
        private JsonTextWriter    _writer;
        /// <summary>
        /// Read only when Open runs, so assigning it while a writer is open has no effect until the
        /// next Open.
        /// </summary>
        private StringBuilder     _builder;
        /// <summary>
        /// Like _builder, read only by Open, where it fixes the writer's Formatting for the whole
        /// run.
        /// </summary>
        private bool              _withIndent;

        public StringBuilder Builder
        {
            get => _builder;
            set => _builder = value;
        }

        public bool WithIndent
        {
            get => _withIndent;
            set => _withIndent = value;
        }

        /// <summary>
        /// Constructors only store settings; no writer exists until Open.
        /// </summary>
        public JsonEncoder() : this(null, false) { }
        public JsonEncoder(bool withIndent) : this(null, withIndent) { }
        public JsonEncoder(StringBuilder builder, bool withIndent)
        {
            _builder = builder;
            _withIndent = withIndent;
        }

        /// <summary>
        /// Each convenience overload makes a fresh encoder and hands it to the core SerializeAll,
        /// which opens and closes it, so nothing outlives the call.
        /// </summary>
        public static bool SerializeAll<T>(ref T obj,
                                           string key,
                                           out string output,
                                           byte parentDataVersion = 0) where T : ISerializable
        {
            return SerializeAll(new JsonEncoder(), ref obj, key, out output, parentDataVersion);
        }

        public static bool SerializeAll<T>(bool withIndent,
                                           ref T obj,
                                           string key,
                                           out string output,
                                           byte parentDataVersion = 0) where T : ISerializable
        {
            return SerializeAll(new JsonEncoder(withIndent), ref obj, key, out output, parentDataVersion);
        }

        public static bool SerializeAll<T>(StringBuilder builder,
                                           bool withIndent,
                                           ref T obj,
                                           string key,
                                           out string output,
                                           byte parentDataVersion = 0) where T : ISerializable
        {
            return SerializeAll(new JsonEncoder(builder, withIndent), ref obj, key, out output, parentDataVersion);
        }

        /// <summary>
        /// Reuses an existing encoder with a given target builder and indent; Builder is reset to
        /// null afterwards, but WithIndent keeps the new value.
        /// </summary>
        public static bool SerializeAll<T>(JsonEncoder serializer,
                                           StringBuilder builder,
                                           bool withIndent,
                                           ref T obj,
                                           string key,
                                           out string output,
                                           byte parentDataVersion = 0) where T : ISerializable
        {
            serializer.Builder    = builder;
            serializer.WithIndent = withIndent;
            // The builder must be set before this call, because Open inside it is the only place
            // _builder is read.
            bool result = SerializeAll(serializer, ref obj, key, out output, parentDataVersion);
            // Detaching the builder means a later Open on this encoder writes to its own internal
            // buffer rather than appending to the caller's builder again.
            serializer.Builder    = null;
            return result;
        }

        // -------------------------------------------------------------------------------------------------------------

        public static bool SerializeAll<T>(JsonEncoder serializer,
                                           ref T obj,
                                           string key,
                                           out string output,
                                           byte parentDataVersion = 0) where T : ISerializable
        {
            // Open fails only when this encoder already has a writer; then nothing is written and
            // output is null.
            if (!serializer.Open())
            {
                output = null;
                return false;
            }

            // Root begin, object, root end must run in this order; the version member is only
            // emitted by BeginRootObject.
            serializer.BeginRootObject();
            serializer.SerializeObject(ref obj, key, parentDataVersion);
            serializer.EndRootObject();

            // Read before Close; with a caller-supplied builder the string holds the whole
            // builder, including any text it had before.
            output = serializer.ToString();
            // Resets _writer to null so the same encoder can be opened again.
            serializer.Close();

            return true;
        }

        /// <summary>
        /// Encodes obj as a root document under its type's name into output. Unlike the static forms,
        /// the writer is opened on first use and stays open for the next call; Close ends it. The
        /// Builder is not emptied here: the caller clears it between calls.
        /// </summary>
        public bool SerializeAll<T>(ref T obj, ref string output, byte parentDataVersion = 0) where T : ISerializable
        {
            // Opens lazily; an already open writer is reused, so this form never returns false.
            if (_writer == null)
                Open();

            BeginRootObject();
            // The key is the type's simple name: for T = PlayerData the object lands under
            // "PlayerData".
            SerializeObject(ref obj, typeof(T).Name, parentDataVersion);
            EndRootObject();

            // ToString returns everything written since the writer was opened, not just this
            // call's root object.
            output = ToString();

            return true;
        }

        public bool Open()
        {
            if (_writer != null)
                return false;
            
            // A StringWriter over a given StringBuilder appends into it, so the caller sees the
            // JSON in that builder as it is written.
            _sw     = _builder != null ? new StringWriter(_builder) : new StringWriter();
            _writer = new JsonTextWriter(_sw);

            // Formatting is fixed here; changing WithIndent later only matters after Close and a
            // new Open.
            _writer.Formatting = _withIndent ? Formatting.Indented : Formatting.None;

            return true;
        }

        public void Close()
        {
            _writer.Close();
            // Clearing the field is what lets Open succeed on this encoder again.
            this._writer = null;
        }

        public byte GetCurrentVersion()
        {
            // Always 0 for this encoder, the same number BeginRootObject writes under "version".
            return VERSION;
        }

        public bool IsReading()
        {
            // Always false, since this encoder only writes; IsWriting is its complement.
            return false;
        }

        public bool IsWriting()
        {
            return true;
        }

        /// <summary>
        /// Writes a single value for a key to the underlying stream.
        /// </summary>
        /// <param name="val">Value to write.</param>
        /// <param name="key">Key to distinguish from other values.</param>
        public void Serialize(ref byte val, string key)
        {
            // Property name then value: the writer must already be inside an object, which
            // BeginRootObject or SerializeObject provides. The ref arguments here and below are
            // only read, never assigned.
            _writer.WritePropertyName(key);
            _writer.WriteValue(val);
        }

        public void Serialize(ref byte[] array, string key)
        {
            // Bytes go out one by one, so the result is a JSON array of numbers, one element per
            // byte.
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
                _writer.WriteValue(array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<byte> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            // Same layout as the array form; an empty list gives [].
            for (int i = 0, n = list.Count; i < n; i++)
                _writer.WriteValue(list[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, byte> map, string key)
        {
            // Maps become a nested object with one member per dictionary key, via SerializeMap.
            SerializeMap(ref map, key);
        }

        // -------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Writes a single value for a key to the underlying stream.
        /// </summary>
        /// <param name="val">Value to write.</param>
        /// <param name="key">Key to distinguish from other values.</param>
        public void Serialize(ref bool val, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteValue(val);
        }

        public void Serialize(ref bool[] array, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
                _writer.WriteValue(array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<bool> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
                _writer.WriteValue(list[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, bool> map, string key)
        {
            SerializeMap(ref map, key);
        }

        // -------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Writes a single value for a key to the underlying stream.
        /// </summary>
        /// <param name="val">Value to write.</param>
        /// <param name="key">Key to distinguish from other values.</param>
        public void Serialize(ref uint val, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteValue(val);
        }

        public void Serialize(ref uint[] array, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
                _writer.WriteValue(array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<uint> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
                _writer.WriteValue(list[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, uint> map, string key)
        {
            SerializeMap(ref map, key);
        }

        // -------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Writes a single value for a key to the underlying stream.
        /// </summary>
        /// <param name="val">Value to write.</param>
        /// <param name="key">Key to distinguish from other values.</param>
        public void Serialize(ref int val, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteValue(val);
        }

        public void Serialize(ref int[] array, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
                _writer.WriteValue(array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<int> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
                _writer.WriteValue(list[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, int> map, string key)
        {
            SerializeMap(ref map, key);
        }

        // -------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Writes a single value for a key to the underlying stream.
        /// </summary>
        /// <param name="val">Value to write.</param>
        /// <param name="key">Key to distinguish from other values.</param>
        public void Serialize(ref long val, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteValue(val);
        }

        public void Serialize(ref long[] array, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
                _writer.WriteValue(array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<long> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
                _writer.WriteValue(list[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, long> map, string key)
        {
            SerializeMap(ref map, key);
        }

        // -------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Writes a single value for a key to the underlying stream.
        /// </summary>
        /// <param name="val">Value to write.</param>
        /// <param name="key">Key to distinguish from other values.</param>
        public void Serialize(ref float val, string key)
        {
            _writer.WritePropertyName(key);
            // Uses the writer's float overload, so the value is not widened to double first.
            _writer.WriteValue(val);
        }

        public void Serialize(ref float[] array, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
                _writer.WriteValue(array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<float> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
                _writer.WriteValue(list[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, float> map, string key)
        {
            SerializeMap(ref map, key);
        }

        // -------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Writes a single value for a key to the underlying stream.
        /// </summary>
        /// <param name="val">Value to write.</param>
        /// <param name="key">Key to distinguish from other values.</param>
        public void Serialize(ref double val, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteValue(val);
        }

        public void Serialize(ref double[] array, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
                _writer.WriteValue(array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<double> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
                _writer.WriteValue(list[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, double> map, string key)
        {
            SerializeMap(ref map, key);
        }

        // -------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Writes a single value for a key to the underlying stream.
        /// </summary>
        /// <param name="val">Value to write.</param>
        /// <param name="key">Key to distinguish from other values.</param>
        public void Serialize(ref string val, string key)
        {
            _writer.WritePropertyName(key);
            // Strings are written as JSON strings under the key, escaped by the writer.
            _writer.WriteValue(val);
        }

        public void Serialize(ref string[] array, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
                _writer.WriteValue(array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<string> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
                _writer.WriteValue(list[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, string> map, string key)
        {
            SerializeMap(ref map, key);
        }
        
        // -------------------------------------------------------------------------------------------------------------

        public void Serialize(ref Vector2 val, string key)
        {
            _writer.WritePropertyName(key);
            // The key is written here and the private overload writes the nested object, so the
            // same object layout serves single values, arrays, lists and maps.
            Serialize(ref val);
        }

        public void Serialize(ref Vector2[] array, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            // Array elements are variables and can be passed by ref directly.
            for (int i = 0, n = array.Length; i < n; i++)
                Serialize(ref array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<Vector2> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
            {
                // A List indexer returns a copy of the struct, which cannot be passed by ref, so
                // it is copied into a local first.
                var val = list[i];
                Serialize(ref val);
            }

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, Vector2> map, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartObject();
            
            // Members appear in the dictionary's enumeration order, each value as a nested {x, y}
            // object.
            foreach (var kv in map)
            {
                _writer.WritePropertyName(kv.Key);

                var val = kv.Value;
                Serialize(ref val);
            }
            
            _writer.WriteEndObject();
        }

        /// <summary>
        /// Writes an unkeyed object with members x and y in that order; the caller supplies any
        /// property name first.
        /// </summary>
        private void Serialize(ref Vector2 val)
        {
            _writer.WriteStartObject();
            _writer.WritePropertyName("x");
            _writer.WriteValue(val.x);
            _writer.WritePropertyName("y");
            _writer.WriteValue(val.y);
            _writer.WriteEndObject();
        }

        // -------------------------------------------------------------------------------------------------------------

        public void Serialize(ref Vector3 val, string key)
        {
            _writer.WritePropertyName(key);
            Serialize(ref val);
        }

        public void Serialize(ref Vector3[] array, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
                Serialize(ref array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<Vector3> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
            {
                var val = list[i];
                Serialize(ref val);
            }

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, Vector3> map, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartObject();
            
            foreach (var kv in map)
            {
                _writer.WritePropertyName(kv.Key);
                
                var val = kv.Value;
                Serialize(ref val);
            }
            
            _writer.WriteEndObject();
        }

        private void Serialize(ref Vector3 val)
        {
            // Same pattern as the Vector2 writer, with a third member z.
            _writer.WriteStartObject();
            _writer.WritePropertyName("x");
            _writer.WriteValue(val.x);
            _writer.WritePropertyName("y");
            _writer.WriteValue(val.y);
            _writer.WritePropertyName("z");
            _writer.WriteValue(val.z);
            _writer.WriteEndObject();
        }

        // -------------------------------------------------------------------------------------------------------------

        public void Serialize(ref Quaternion val, string key)
        {
            _writer.WritePropertyName(key);
            Serialize(ref val);
        }

        public void Serialize(ref Quaternion[] array, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
                Serialize(ref array[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref List<Quaternion> list, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
            {
                var val = list[i];
                Serialize(ref val);
            }

            _writer.WriteEndArray();
        }

        public void Serialize(ref Dictionary<string, Quaternion> map, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartObject();
            
            foreach (var kv in map)
            {
                _writer.WritePropertyName(kv.Key);
                
                var val = kv.Value;
                Serialize(ref val);
            }
            
            _writer.WriteEndObject();
        }

        /// <summary>
        /// Components are written as x, y, z, w, each as its own member.
        /// </summary>
        private void Serialize(ref Quaternion val)
        {
            _writer.WriteStartObject();
            _writer.WritePropertyName("x");
            _writer.WriteValue(val.x);
            _writer.WritePropertyName("y");
            _writer.WriteValue(val.y);
            _writer.WritePropertyName("z");
            _writer.WriteValue(val.z);
            _writer.WritePropertyName("w");
            _writer.WriteValue(val.w);
            _writer.WriteEndObject();
        }



        // -------------------------------------------------------------------------------------------------------------
        
        public void SerializeObject<T>(ref T val, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            // The object writes its own members through this encoder between the start and end
            // tokens, so its Serialize must emit only keyed values or nested keyed structures.
            _writer.WritePropertyName(key);
            _writer.WriteStartObject();
            
            // parentDataVersion is passed through unchanged; this encoder never alters it at any
            // depth.
            val.Serialize(this, parentDataVersion);
            
            _writer.WriteEndObject();
        }

        public void SerializeObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = array.Length; i < n; i++)
            {
                // Each element becomes an unnamed object inside the array, so elements must not
                // write a property name for themselves.
                _writer.WriteStartObject();

                array[i].Serialize(this, parentDataVersion);

                _writer.WriteEndObject();
            }

            _writer.WriteEndArray();
        }

        public void SerializeObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = list.Count; i < n; i++)
            {
                _writer.WriteStartObject();

                // No null substitution is made for list or array elements, unlike the dictionary
                // form.
                list[i].Serialize(this, parentDataVersion);

                _writer.WriteEndObject();
            }

            _writer.WriteEndArray();
        }

        public void SerializeObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartObject();
            
            foreach (var kv in map)
            {
                _writer.WritePropertyName(kv.Key);
                // A null dictionary value is replaced by a new T(), so its key still gets an
                // object with whatever that default instance writes.
                _writer.WriteStartObject();
                
                (kv.Value ?? new T()).Serialize(this, parentDataVersion);

                _writer.WriteEndObject();
            }
            
            _writer.WriteEndObject();        
        }

        // -------------------------------------------------------------------------------------------------------------

        public void SerializeScriptableObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            // Arrays and lists of ScriptableObjects take the same path as plain ISerializable
            // objects.
            SerializeObjects(ref array, key, parentDataVersion);
        }

        public void SerializeScriptableObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            SerializeObjects(ref list, key, parentDataVersion);
        }

        public void SerializeScriptableObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartObject();
            
            foreach (var kv in map)
            {
                _writer.WritePropertyName(kv.Key);
                // A null value is replaced through ScriptableObject.CreateInstance, the engine's
                // way to create such instances, instead of new T().
                _writer.WriteStartObject();
                
                (kv.Value ?? ScriptableObject.CreateInstance<T>()).Serialize(this, parentDataVersion);

                _writer.WriteEndObject();
            }
            
            _writer.WriteEndObject();
        }

        /// <summary>
        /// Shared by all primitive map overloads; since T is unconstrained, each value goes through
        /// the writer's object overload, which picks the JSON form from the runtime type.
        /// </summary>
        private void SerializeMap<T>(ref Dictionary<string, T> map, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartObject();
            
            foreach (var kv in map)
            {
                _writer.WritePropertyName(kv.Key);
                _writer.WriteValue(kv.Value);
            }
            
            _writer.WriteEndObject();
        }

        public override string ToString()
        {
            // Returns the full StringWriter text, which includes earlier roots while the writer
            // stays open.
            return _sw.ToString();
        }

        public void BeginRootObject()
        {
            // Opens the single top-level object that every run is wrapped in.
            _writer.WriteStartObject();
            
            // Write version info for backwards and forwards compatibility.
            var version = VERSION;
            // Copied into a local because the field is readonly and the Serialize overload takes
            // the value by ref.
            Serialize(ref version, KEY_VERSION);
        }

        public void EndRootObject()
        {
            // Closes the object opened by BeginRootObject; nested objects must already be closed.
            _writer.WriteEndObject();
        }

        public void Serialize(ref Span<byte> val, string key)
        {
            // Span contents are written element by element as a JSON array, like the byte array
            // form.
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            for (int i = 0, n = val.Length; i < n; i++)
                _writer.WriteValue(val[i]);

            _writer.WriteEndArray();
        }

        public void Serialize(ref Span<char> val, string key)
        {
            _writer.WritePropertyName(key);
            _writer.WriteStartArray();

            // Each char becomes its own array element rather than one joined string.
            for (int i = 0, n = val.Length; i < n; i++)
                _writer.WriteValue(val[i]);

            _writer.WriteEndArray();
        }
    }
}
