using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using UnityEngine;

namespace Drasario.Serialization
{
    /// <summary>
    /// Deserializer Class that converts json data into programmatic classes
    /// </summary>
    public sealed class JsonDecoder : ISerializer, IVersionable
    {
        /// <summary>
        /// Gets or sets the json data being deserialized.
        /// </summary>
        /// <value>
        /// The json data.
        /// </value>
        public string Data
        {
            get { return _data; }
            set
            {
                _data = value;
            }
        }

        private static readonly string KEY_VERSION = "version";
        private static readonly int DEFAULT_DEPTH = 10;

        private byte _currentVersion;
        private Stack<JToken> _objects;
        private string _data;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonDecoder"/> class.
        /// </summary>
        public JsonDecoder()
        {
            // The capacity is only an initial size for the stack of nested tokens; deeper nesting
            // grows it automatically.
            _objects = new Stack<JToken>(DEFAULT_DEPTH);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonDecoder"/> class.
        /// </summary>
        /// <param name="data">The json data.</param>
        public JsonDecoder(string data)
            : this()
        {
            _data = data;
        }

        /// <summary>
        /// Serializes data in a single call, using a new JsonDecoder.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data">The data.</param>
        /// <param name="obj">The object to serialize to.</param>
        /// <param name="key">The key to use in the serialization if it exists.</param>
        /// <param name="parentDataVersion">The parent construct's data version.</param>
        /// <returns></returns>
        public static bool SerializeAll<T>(
            string data, ref T obj, string key, byte parentDataVersion = 0)
            where T : ISerializable
        {
            // Uses a new decoder each call, so there is no stack left over from an earlier failed
            // read.
            return SerializeAll<T>(new JsonDecoder(data), ref obj, key, parentDataVersion);
        }

        /// <summary>
        /// Serializes data in single call, using the provided JsonDecoder.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serializer">The serializer.</param>
        /// <param name="data">The data.</param>
        /// <param name="obj">The object.</param>
        /// <param name="key">The key to use in the serialization if it exists.</param>
        /// <param name="parentDataVersion">The parent construct's data version.</param>
        /// <returns></returns>
        public static bool SerializeAll<T>(
            JsonDecoder serializer, string data, ref T obj, string key, byte parentDataVersion = 0)
            where T : ISerializable
        {
            // Data is cleared after the read so the decoder does not keep the JSON text; it is not
            // cleared if the read throws.
            serializer.Data = data;
            bool outcome = SerializeAll<T>(serializer, ref obj, key, parentDataVersion);
            serializer.Data = null;
            return outcome;
        }

        /// <summary>
        /// Serializes data in single call, using the provided JsonDecoder.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serializer">The serializer.</param>
        /// <param name="obj">The object.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        /// <param name="parentDataVersion">The parent construct's data version.</param>
        /// <returns></returns>
        public static bool SerializeAll<T>(
            JsonDecoder serializer, ref T obj, string key, byte parentDataVersion = 0)
            where T : ISerializable
        {
            // Returns false only when Open refuses because a read is already in progress; a parse
            // or read failure throws instead.
            if (!serializer.Open())
            {
                return false;
            }
            // Close runs even if this throws, so the stack is emptied and later Open calls work.
            try
            {
                serializer.SerializeObject<T>(ref obj, key, parentDataVersion);
            }
            finally
            {
                serializer.Close();
            }
            return true;
        }

        /// <summary>
        /// Opens the serializer for deserialization. Call before deserializing.
        /// </summary>
        /// <returns></returns>
        public bool Open()
        {
            // A non-empty stack means a read is still in progress (or an earlier one threw before
            // Close), so opening again is refused rather than mixing two documents.
            if (_objects.Count > 0)
            {
                return false;
            }
            // The root must be a JSON object; JObject.Parse throws on a null Data, on invalid
            // JSON, or on a top-level array.
            _objects.Push(JObject.Parse(_data));
            // The version key is optional. When it is absent, _currentVersion keeps its last
            // value, which is 0 on a fresh decoder but is carried over from an earlier document
            // when the decoder is reused.
            if (CurrentTokenHasKey(KEY_VERSION))
            {
                // Read as a byte, so a version outside 0..255 throws during the conversion; the
                // stack is then emptied so the decoder can be opened again.
                try
                {
                    Serialize(ref _currentVersion, KEY_VERSION);
                }
                catch
                {
                    Close();
                    throw;
                }
            }
            return true;
        }
        /// <summary>
        /// Closes the serializer. Call when done.
        /// </summary>
        public void Close()
        {
            _objects.Clear();
        }

        #region IVersionable methods
        /// <summary>
        /// Returns the currently deserialized data version.
        /// </summary>
        /// <returns></returns>
        public byte GetCurrentVersion()
        {
            return _currentVersion;
        }
        #endregion IVersionable methods

        #region ISerializer methods
        /// <summary>
        /// Returns if the serializer is deserializing data.
        /// </summary>
        /// <returns></returns>
        public bool IsReading()
        {
            // This type only reads, so shared ISerializable code can branch on IsReading to know
            // it is filling fields from data.
            return true;
        }

        /// <summary>
        /// Returns if the current serializer is serializing data
        /// </summary>
        /// <returns></returns>
        public bool IsWriting()
        {
            return false;
        }

        /// <summary>
        /// Serializes a primitive byte.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref byte val, string key)
        {
            val = GetToken(key).ToObject<byte>();
        }

        /// <summary>
        /// Serializes a primitive byte array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref byte[] array, string key)
        {
            SerializeArray<byte>(ref array, key);
        }

        /// <summary>
        /// Serializes a primitive byte list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<byte> list, string key)
        {
            SerializeList<byte>(ref list, key);
        }

        /// <summary>
        /// Serializes a primitive byte map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, byte> map, string key)
        {
            SerializeMap<byte>(ref map, key);
        }

        /// <summary>
        /// Serializes a primitive bool.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref bool val, string key)
        {
            val = GetToken(key).ToObject<bool>();
        }

        /// <summary>
        /// Serializes a primitive bool array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref bool[] array, string key)
        {
            SerializeArray<bool>(ref array, key);
        }

        /// <summary>
        /// Serializes a primitive bool list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<bool> list, string key)
        {
            SerializeList<bool>(ref list, key);
        }

        /// <summary>
        /// Serializes a primitive bool map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, bool> map, string key)
        {
            SerializeMap<bool>(ref map, key);
        }

        /// <summary>
        /// Serializes a primitive unsigned int.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref uint val, string key)
        {
            val = GetToken(key).ToObject<uint>();
        }

        /// <summary>
        /// Serializes a primitive uint array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref uint[] array, string key)
        {
            SerializeArray<uint>(ref array, key);
        }

        /// <summary>
        /// Serializes a primitive uint list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<uint> list, string key)
        {
            SerializeList<uint>(ref list, key);
        }

        /// <summary>
        /// Serializes a primitive uint map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, uint> map, string key)
        {
            SerializeMap<uint>(ref map, key);
        }

        /// <summary>
        /// Serializes a primitive int.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref int val, string key)
        {
            val = GetToken(key).ToObject<int>();
        }

        /// <summary>
        /// Serializes a primitive int array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref int[] array, string key)
        {
            SerializeArray<int>(ref array, key);
        }

        /// <summary>
        /// Serializes a primitive int list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<int> list, string key)
        {
            SerializeList<int>(ref list, key);
        }

        /// <summary>
        /// Serializes a primitive int map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, int> map, string key)
        {
            SerializeMap<int>(ref map, key);
        }

        /// <summary>
        /// Serializes a primitive long.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref long val, string key)
        {
            val = GetToken(key).ToObject<long>();
        }

        /// <summary>
        /// Serializes a primitive long array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref long[] array, string key)
        {
            SerializeArray<long>(ref array, key);
        }

        /// <summary>
        /// Serializes a primitive long list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<long> list, string key)
        {
            SerializeList<long>(ref list, key);
        }

        /// <summary>
        /// Serializes a primitive long map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, long> map, string key)
        {
            SerializeMap<long>(ref map, key);
        }

        /// <summary>
        /// Serializes a primitive float.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref float val, string key)
        {
            val = GetToken(key).ToObject<float>();
        }

        /// <summary>
        /// Serializes a primitive float array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref float[] array, string key)
        {
            SerializeArray<float>(ref array, key);
        }

        /// <summary>
        /// Serializes a primitive float list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<float> list, string key)
        {
            SerializeList<float>(ref list, key);
        }

        /// <summary>
        /// Serializes a primitive float map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, float> map, string key)
        {
            SerializeMap<float>(ref map, key);
        }

        /// <summary>
        /// Serializes a primitive double.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref double val, string key)
        {
            val = GetToken(key).ToObject<double>();
        }

        /// <summary>
        /// Serializes a primitive double array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref double[] array, string key)
        {
            SerializeArray<double>(ref array, key);
        }

        /// <summary>
        /// Serializes a primitive double list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<double> list, string key)
        {
            SerializeList<double>(ref list, key);
        }

        /// <summary>
        /// Serializes a primitive double map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, double> map, string key)
        {
            SerializeMap<double>(ref map, key);
        }

        /// <summary>
        /// Serializes a primitive string.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref string val, string key)
        {
            val = GetToken(key).ToObject<string>();
        }

        /// <summary>
        /// Serializes a primitive string array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref string[] array, string key)
        {
            SerializeArray<string>(ref array, key);
        }

        /// <summary>
        /// Serializes a primitive string list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<string> list, string key)
        {
            SerializeList<string>(ref list, key);
        }

        /// <summary>
        /// Serializes a primitive string map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, string> map, string key)
        {
            SerializeMap<string>(ref map, key);
        }

        /// <summary>
        /// Serializes a UnityEngine.Vector2.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref Vector2 val, string key)
        {
            JToken token = GetToken(key);
            Serialize(ref val, token);
        }

        /// <summary>
        /// Serializes a UnityEngine.Vector2 array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Vector2[] array, string key)
        {
            // Each element must be an object with "x" and "y"; a missing component gives a null
            // token and the read throws.
            JArray data = GetToken(key).ToObject<JArray>();
            int length = data.Count;
            // The existing array is reused only when its length matches; otherwise a new one
            // replaces the ref.
            if(array == null || array.Length != length)
            {
                array = new Vector2[length];
            }
            for(int i = 0; i < length; ++i)
            {
                Serialize(ref array[i], data[i]);
            }
        }

        /// <summary>
        /// Serializes a UnityEngine.Vector2 list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<Vector2> list, string key)
        {
            JToken[] tokens = GetToken(key).ToObject<JToken[]>();
            int length = tokens.Length;
            if(list == null)
            {
                list = new List<Vector2>(length);
            }
            else
            {
                // Clearing and then growing Capacity only when it is too small keeps the list
                // instance and its buffer, so repeated loads of the same size do not allocate.
                list.Clear();
                if(list.Capacity < length)
                {
                    list.Capacity = length;
                }
            }
            for(int i = 0; i < length; ++i)
            {
                Vector2 val = Vector2.zero;
                Serialize(ref val, tokens[i]);
                list.Add(val);
            }
        }

        /// <summary>
        /// Serializes a UnityEngine.Vector2 map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, Vector2> map, string key)
        {
            // A missing or non-object value returns early and leaves the previous map, or null,
            // unchanged.
            JObject data = GetToken(key) as JObject;
            if(data == null)
            {
                return;
            }
            if(map == null)
            {
                map = new Dictionary<string, Vector2>();
            }
            else
            {
                map.Clear();
            }
            IEnumerable<JProperty> props = data.Children<JProperty>();
            foreach(JProperty prop in props)
            {
                Vector2 val = new Vector2();
                Serialize(ref val, prop.Value);
                map.Add(prop.Name, val);
            }
        }

        private void Serialize(ref Vector2 val, JToken token)
        {
            // Components are read by the names "x" and "y"; any other members of the JSON object
            // are ignored.
            val.x = token["x"].ToObject<float>();
            val.y = token["y"].ToObject<float>();
        }

        /// <summary>
        /// Serializes a UnityEngine.Vector3.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref Vector3 val, string key)
        {
            JToken token = GetToken(key);
            Serialize(ref val, token);
        }

        /// <summary>
        /// Serializes a UnityEngine.Vector3 array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Vector3[] array, string key)
        {
            JToken[] tokens = GetToken(key).ToObject<JToken[]>();
            int length = tokens.Length;
            if(array == null || array.Length != length)
            {
                array = new Vector3[length];
            }
            for(int i = 0; i < length; ++i)
            {
                Serialize(ref array[i], tokens[i]);
            }
        }

        /// <summary>
        /// Serializes a UnityEngine.Vector3 list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<Vector3> list, string key)
        {
            JToken[] tokens = GetToken(key).ToObject<JToken[]>();
            int length = tokens.Length;
            if(list == null)
            {
                list = new List<Vector3>(length);
            }
            else
            {
                list.Clear();
                if(list.Capacity < length)
                {
                    list.Capacity = length;
                }
            }
            for(int i = 0; i < length; ++i)
            {
                Vector3 val = Vector3.zero;
                Serialize(ref val, tokens[i]);
                list.Add(val);
            }
        }

        /// <summary>
        /// Serializes a UnityEngine.Vector3 map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, Vector3> map, string key)
        {
            JObject data = GetToken(key) as JObject;
            if(data == null)
            {
                return;
            }
            if(map == null)
            {
                map = new Dictionary<string, Vector3>();
            }
            else
            {
                map.Clear();
            }
            IEnumerable<JProperty> props = data.Children<JProperty>();
            foreach(JProperty prop in props)
            {
                // Vector2.zero converts implicitly to a Vector3 with z set to 0; every component
                // is overwritten by the read below anyway.
                Vector3 val = Vector2.zero;
                Serialize(ref val, prop.Value);
                map.Add(prop.Name, val);
            }
        }

        private void Serialize(ref Vector3 val, JToken token)
        {
            val.x = token["x"].ToObject<float>();
            val.y = token["y"].ToObject<float>();
            val.z = token["z"].ToObject<float>();
        }

        /// <summary>
        /// Serializes a UnityEngine.Quaternion.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void Serialize(ref Quaternion val, string key)
        {
            JToken token = GetToken(key);
            Serialize(ref val, token);
        }

        /// <summary>
        /// Serializes a UnityEngine.Quaternion array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Quaternion[] array, string key)
        {
            JToken[] tokens = GetToken(key).ToObject<JToken[]>();
            int length = tokens.Length;
            if(array == null || array.Length != length)
            {
                array = new Quaternion[length];
            }
            for(int i = 0; i < length; ++i)
            {
                Serialize(ref array[i], tokens[i]);
            }
        }

        /// <summary>
        /// Serializes a UnityEngine.Quaternion list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref List<Quaternion> list, string key)
        {
            JToken[] tokens = GetToken(key).ToObject<JToken[]>();
            int length = tokens.Length;
            if(list == null)
            {
                list = new List<Quaternion>(length);
            }
            else
            {
                list.Clear();
                if(list.Capacity < length)
                {
                    list.Capacity = length;
                }
            }
            for(int i = 0; i < length; ++i)
            {
                // The identity start value has no effect on the result, since all four components
                // are overwritten.
                Quaternion val = Quaternion.identity;
                Serialize(ref val, tokens[i]);
                list.Add(val);
            }
        }

        /// <summary>
        /// Serializes a UnityEngine.Quaternion map.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Dictionary<string, Quaternion> map, string key)
        {
            JObject data = GetToken(key) as JObject;
            if(data == null)
            {
                return;
            }
            if(map == null)
            {
                map = new Dictionary<string, Quaternion>();
            }
            else
            {
                map.Clear();
            }
            IEnumerable<JProperty> props = data.Children<JProperty>();
            foreach(JProperty prop in props)
            {
                Quaternion val = Quaternion.identity;
                Serialize(ref val, prop.Value);
                map.Add(prop.Name, val);
            }
        }

        private void Serialize(ref Quaternion val, JToken token)
        {
            // Components are stored as they are read, with no normalization, so a non-unit
            // quaternion in the data stays non-unit.
            val.x = token["x"].ToObject<float>();
            val.y = token["y"].ToObject<float>();
            val.z = token["z"].ToObject<float>();
            val.w = token["w"].ToObject<float>();
        }

        /// <summary>
        /// Serializes an ISerializable object. Requires that the class
        /// has a default constructor.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <param name="key">The key to use in the serialization  if it exists.</param>
        public void SerializeObject<T>(ref T val, string key, byte parentDataVersion = 0)
            where T : ISerializable
        {
            JToken token = GetToken(key);
            // Every nested read pushes its token so that GetToken and CurrentTokenHasKey look up
            // keys relative to the object being read. The pop must follow the read, or later keys
            // resolve against the child. An exception in val.Serialize leaves the token on the
            // stack, and Open then refuses to reopen until Close is called.
            _objects.Push(token);
            // val is not created here, so a null reference-type val throws; the collection
            // overloads create their elements with new T() instead.
            val.Serialize(this, parentDataVersion);
            _objects.Pop();
        }

        /// <summary>
        /// Serializes an array of ISerializable objects. Requires that the class
        /// has a default constructor.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void SerializeObjects<T>(
            ref T[] array, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            JToken[] tokens = GetToken(key).ToObject<JToken[]>();
            int length = tokens.Length;
            if(array == null || array.Length != length)
            {
                array = new T[length];
            }
            for(int i = 0; i < length; ++i)
            {
                // Each element's token becomes the lookup scope while that element reads its own
                // keys; it is popped before the next element. All elements receive the same
                // parentDataVersion.
                _objects.Push(tokens[i]);
                // Elements are always newly constructed, even when the array instance is reused,
                // so earlier element objects are discarded.
                array[i] = new T();
                array[i].Serialize(this, parentDataVersion);
                _objects.Pop();
            }
        }

        /// <summary>
        /// Serializes a list of ISerializable objects. Requires that the class
        /// has a default constructor.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void SerializeObjects<T>(
            ref List<T> list, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            JToken[] tokens = GetToken(key).ToObject<JToken[]>();
            int length = tokens.Length;
            if(list == null)
            {
                list = new List<T>(length);
            }
            else
            {
                list.Clear();
                if(list.Capacity < length)
                {
                    list.Capacity = length;
                }
            }
            for(int i = 0; i < length; ++i)
            {
                _objects.Push(tokens[i]);
                // A fresh element is created for every JSON entry, so objects that were in the
                // list before are not reused.
                T obj = new T();
                obj.Serialize(this, parentDataVersion);
                list.Add(obj);
                _objects.Pop();
            }
        }

        /// <summary>
        /// Serializes a map of ISerializable objects. Requires that the class
        /// has a default constructor.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void SerializeObjects<T>(
            ref Dictionary<string, T> map,
            string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            // A missing key or non-object value leaves the map as it was and reads nothing.
            JObject data = GetToken(key) as JObject;
            if(data == null)
            {
                return;
            }
            if(map == null)
            {
                map = new Dictionary<string, T>();
            }
            else
            {
                map.Clear();
            }
            IEnumerable<JProperty> props = data.Children<JProperty>();
            foreach(JProperty prop in props)
            {
                // Scope is each property's value, so the element reads its keys from that value
                // while the property name becomes the map key.
                _objects.Push(prop.Value);
                T val = new T();
                val.Serialize(this, parentDataVersion);
                map.Add(prop.Name, val);
                _objects.Pop();
            }
        }

        /// <summary>
        /// Serializes an array of ISerializable ScriptableObjects. Requires that the class
        /// has a default constructor.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void SerializeScriptableObjects<T>(
            ref T[] array,
            string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            JToken[] tokens = GetToken(key).ToObject<JToken[]>();
            int length = tokens.Length;
            if(array == null || array.Length != length)
            {
                array = new T[length];
            }
            for(int i = 0; i < length; ++i)
            {
                _objects.Push(tokens[i]);
                // ScriptableObject instances are made with CreateInstance rather than new, as
                // Unity requires. Earlier instances held by a reused array are replaced but not
                // destroyed here.
                array[i] = ScriptableObject.CreateInstance<T>();
                array[i].Serialize(this, parentDataVersion);
                _objects.Pop();
            }
        }

        /// <summary>
        /// Serializes a list of ISerializable ScriptableObjects. Requires that the class
        /// has a default constructor.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void SerializeScriptableObjects<T>(
            ref List<T> list,
            string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            JToken[] tokens = GetToken(key).ToObject<JToken[]>();
            int length = tokens.Length;
            if(list == null)
            {
                list = new List<T>(length);
            }
            else
            {
                list.Clear();
                if(list.Capacity < length)
                {
                    list.Capacity = length;
                }
            }
            for(int i = 0; i < length; ++i)
            {
                _objects.Push(tokens[i]);
                // Each entry gets a new ScriptableObject instance; old instances cleared from the
                // list are not destroyed here.
                T obj = ScriptableObject.CreateInstance<T>();
                obj.Serialize(this, parentDataVersion);
                list.Add(obj);
                _objects.Pop();
            }
        }

        /// <summary>
        /// Serializes a map of ISerializable ScriptableObjects. Requires that the class
        /// has a default constructor.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void SerializeScriptableObjects<T>(
            ref Dictionary<string, T> map,
            string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            JObject data = GetToken(key) as JObject;
            if(data == null)
            {
                return;
            }
            if(map == null)
            {
                map = new Dictionary<string, T>();
            }
            else
            {
                map.Clear();
            }
            IEnumerable<JProperty> props = data.Children<JProperty>();
            foreach(JProperty prop in props)
            {
                _objects.Push(prop.Value);
                // New ScriptableObject per property; instances removed by Clear above are not
                // destroyed here.
                T val = ScriptableObject.CreateInstance<T>();
                val.Serialize(this, parentDataVersion);
                map.Add(prop.Name, val);
                _objects.Pop();
            }
        }
        #endregion ISerializer methods

        private JToken GetToken(string key)
        {
            // Indexing a JObject with a missing key returns null, and the callers then throw on
            // ToObject or on the indexer. A missing key is only tolerated by the map readers,
            // which test the result with "as JObject". Indexing an array or value token by a
            // string throws.
            return _objects.Peek()[key];
        }

        private bool CurrentTokenHasKey(string key)
        {
            // Throws InvalidOperationException when nothing has been pushed, meaning Open was not
            // called.
            JToken currentToken = _objects.Peek();
            // Only object tokens can hold named keys; checking the type first avoids the throw a
            // string index would cause on an array or a value.
            if(currentToken.Type != JTokenType.Object)
            {
                return false;
            }
            JObject asObj = currentToken as JObject;
            if(asObj == null)
            {
                return false;
            }
            return asObj.ContainsKey(key);
        }

        private void SerializeArray<T>(ref T[] array, string key)
        {
            JToken token = GetToken(key);
            // The array is parsed once here so its length can be compared; when the sizes match,
            // the caller's array instance is kept and filled in place, so other references to it
            // see the new values.
            T[] data = token.ToObject<T[]>();
            if(array == null || array.Length != data.Length)
            {
                // When the length differs or there is no array, the ref is replaced with a new
                // array, so references the caller kept to the old array no longer see updates.
                array = token.ToObject<T[]>();
                return;
            }
            FillArray<T>(array, data);
        }

        private void FillArray<T>(T[] arrayToFill, T[] data)
        {
            // Relies on SerializeArray having checked that both arrays have the same length;
            // called with a shorter data array this would throw.
            int length = arrayToFill.Length;
            for(int i = 0; i < length; ++i)
            {
                arrayToFill[i] = data[i];
            }
        }

        private void SerializeList<T>(ref List<T> list, string key)
        {
            JToken token = GetToken(key);
            // An existing list keeps its identity: it is cleared and refilled instead of being
            // replaced.
            if(list == null)
            {
                // A null list is replaced by a new one built from the parsed elements.
                list = new List<T>(token.ToObject<T[]>());
                return;
            }
            list.Clear();
            list.AddRange(token.ToObject<T[]>());
        }

        private void SerializeMap<T>(ref Dictionary<string, T> map, string key)
        {
            // A missing key or a non-object value leaves map untouched, including a null map,
            // instead of clearing it.
            JObject data = GetToken(key) as JObject;
            if(data == null)
            {
                return;
            }
            if(map == null)
            {
                map = new Dictionary<string, T>();
            }
            else
            {
                // Existing entries are dropped, so the map ends up holding only the keys in the
                // JSON.
                map.Clear();
            }
            IEnumerable<JProperty> props = data.Children<JProperty>();
            foreach(JProperty prop in props)
            {
                // Add rather than the indexer. JObject normally holds unique property names, so no
                // duplicate keys reach this point.
                map.Add(prop.Name, prop.Value.ToObject<T>());
            }
        }

        /// <summary>
        /// Serializes a primitive byte span.
        /// </summary>
        /// <param name="val">The span.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Span<byte> val, string key)
        {
            // Copies exactly val.Length bytes; the span's length decides the count, so a JSON
            // array shorter than the span throws IndexOutOfRangeException and any extra elements
            // are ignored.
            var data = GetToken(key).ToObject<byte[]>();
            for (int i = 0, max = val.Length; i < max; ++i)
            {
                val[i] = data[i];
            }
        }

        /// <summary>
        /// Serializes a primitive char span.
        /// </summary>
        /// <param name="val">The span.</param>
        /// <param name="key">The key to use in the serialization if they exist.</param>
        public void Serialize(ref Span<char> val, string key)
        {
            // Copies exactly val.Length chars; a JSON array shorter than the span throws
            // IndexOutOfRangeException and extra elements are ignored.
            var data = GetToken(key).ToObject<char[]>();
            for (int i = 0, max = val.Length; i < max; ++i)
            {
                val[i] = data[i];
            }
        }
    }
}
