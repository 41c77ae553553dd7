using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Drasario.Serialization
{
    /// <summary>
    /// A serializer that supports deserializing json formatted data.
    /// </summary>
    public sealed class FastJsonDecoder : ISerializer, IVersionable
    {
        #region (INTERNAL)

        private delegate void SerializeAction<T>(JsonTextReader reader, out T val);
        private delegate void SerializeVectorAction<T>(JsonTextReader reader, ref T val);

        #endregion


        #region (CONSTANTS)

        /// <summary>
        /// Property name expected as the first member of every document. Open reads it before any
        /// caller data, so writers must emit it first.
        /// </summary>
        private const string KEY_VERSION = "version";
        /// <summary>
        /// Element limit for arrays and lists. A loop stops when the count reaches this value, and
        /// reaching it throws, so at most 999999 elements are accepted.
        /// </summary>
        private const int MAX_ARRAY_SIZE = 1000000;
        /// <summary>
        /// Entry limit for keyed maps. It works the same way as MAX_ARRAY_SIZE: reaching 1000000
        /// entries throws.
        /// </summary>
        private const int MAX_OBJECT_SIZE = 1000000;

        #endregion


        #region (FIELDS)

        /// <summary>
        /// The per-type readers are cached as static delegates, so passing them to the generic
        /// collection helpers does not create a new delegate instance on each call.
        /// </summary>
        private static SerializeAction<byte> SerializeByteAction = SerializeByte;
        private static SerializeAction<bool> SerializeBoolAction = SerializeBool;
        private static SerializeAction<uint> SerializeUintAction = SerializeUint;
        private static SerializeAction<int> SerializeIntAction = SerializeInt;
        private static SerializeAction<long> SerializeLongAction = SerializeLong;
        private static SerializeAction<float> SerializeFloatAction = SerializeFloat;
        private static SerializeAction<double> SerializeDoubleAction = SerializeDouble;
        private static SerializeAction<string> SerializeStringAction = SerializeString;
        private static SerializeAction<Vector2> SerializeVector2Action = SerializeVector2;
        private static SerializeAction<Vector3> SerializeVector3Action = SerializeVector3;
        private static SerializeAction<Quaternion> SerializeQuaternionAction = SerializeQuaternion;

        /// <summary>
        /// Filled by Open from the "version" header. It is a byte, so the header must hold a number
        /// from 0 to 255, or Convert.ToByte throws.
        /// </summary>
        private byte _currentVersion;
        /// <summary>
        /// The StringReader is kept only so it can be created over _data. The JSON reader does not
        /// close it, because CloseInput is false.
        /// </summary>
        private StringReader _sr;
        /// <summary>
        /// A non-null reader means a read session is open. Open refuses to start a second session
        /// until Close resets this to null.
        /// </summary>
        private JsonTextReader _reader;
        private string _data;

        #endregion


        #region (PROPERTIES)

        /// <summary>
        /// The source of the serialized data stored in json format. Not all serializers guarantee that this property is used for deserializing.
        /// </summary>
        public string Data { get { return _data; } set { _data = value; } }

        #endregion


        #region (CONSTRUCTORS)

        public FastJsonDecoder()
        {
        }

        public FastJsonDecoder(string data)
        {
            _data = data;
        }

        #endregion


        #region (METHODS)

        /// <summary>
        /// It will deserialize <typeparamref name="T"/> from the given <paramref name="data"/>.
        /// </summary>
        /// <param name="data">Json data</param>
        /// <param name="obj">Reference to the object that must be serialized</param>
        /// <param name="key">Optional HEADER of the object</param>
        public static bool SerializeAll<T>(string data, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            // A new decoder is created for every call. Use the overload that takes a decoder to
            // reuse one instance across reads.
            return SerializeAll(new FastJsonDecoder(data), ref obj, key, parentDataVersion);
        }

        /// <summary>
        /// It will deserialize <typeparamref name="T"/> from the given <paramref name="data"/>.
        /// Reuses an existing serializer object.
        /// </summary>
        /// <param name="serializer">The serializer to use for deserializing. It tries to reuse the serializer instance</param>
        /// <param name="data">Json data</param>
        /// <param name="obj">Reference to the object that must be serialized</param>
        /// <param name="key">Optional HEADER of the object</param>
        public static bool SerializeAll<T>(FastJsonDecoder serializer, string data, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            // The data is assigned only for this read and is reset to null afterwards, so the
            // reused decoder does not keep the input string alive between calls.
            serializer.Data = data;
            var r = SerializeAll(serializer, ref obj, key, parentDataVersion);
            serializer.Data = null;
            return r;
        }

        /// <summary>
        /// It will deserialize <typeparamref name="T"/> form the serializer <see cref="Data"/>. Use in conjunction with an already existing serializer object.
        /// </summary>
        /// <param name="serializer">The serializer to use for deserializing. It tries to reuse the serializer instance</param>
        /// <param name="obj">Reference to the object that must be serialized</param>
        /// <param name="key">Optional HEADER of the object</param>
        public static bool SerializeAll<T>(FastJsonDecoder serializer, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            // Returns false without touching obj when this decoder already has a session open.
            if (!serializer.Open())
                return false;
            // The key is not used for lookup when reading. Members are consumed strictly in the
            // order they were written, so the ISerializable implementation must call Serialize in
            // the same order as the writer did.
            try
            {
                serializer.SerializeObject(ref obj, key, parentDataVersion);
            }
            finally
            {
                serializer.Close();
            }
            return true;
        }

        /// <summary>
        /// Reads <typeparamref name="T"/> from <paramref name="data"/> with this decoder: the session
        /// opens and closes within the call, and <see cref="Data"/> keeps the text until the caller
        /// clears it.
        /// </summary>
        public bool SerializeAll<T>(string data, ref T obj, byte parentDataVersion = 0) where T : ISerializable
        {
            _data = data;
            return SerializeAll(this, ref obj, typeof(T).Name, parentDataVersion);
        }


        /// <summary>
        /// Starts a read session. The reader is positioned on the outer '{' and then on the version
        /// value, so the next property read starts right after the header.
        /// </summary>
        public bool Open()
        {
            // A second Open without Close would discard the current position, so it is refused.
            if (_reader != null)
                return false;

            _sr = new StringReader(_data);
            _reader = new JsonTextReader(_sr);
            // The StringReader stays open when the JSON reader closes. Close only disposes the
            // JSON reader and clears it for the next Open.
            _reader.CloseInput = false;
            // Moves onto the StartObject token of the root. Every later read assumes the reader
            // sits on the token just before the next property name.
            try
            {
                _reader.Read(); // Start {
                Serialize(ref _currentVersion, KEY_VERSION);
            }
            catch
            {
                Close();
                throw;
            }
            return true;
        }

        public void Close()
        {
            // After this the decoder can be opened again with new Data.
            _reader.Close();
            _reader = null;
        }

        public byte GetCurrentVersion()
        {
            return _currentVersion;
        }


        // --[ Specializations ]--

        public bool IsReading()
        {
            return true;
        }

        public bool IsWriting()
        {
            return false;
        }



        /// <summary>
        /// Deserialization for <see cref="byte"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeByte(JsonTextReader reader, out byte val)
        {
            // This reads the value token the reader is already on and does not advance. The
            // collection helpers advance after each element. Values above 255 or below 0 throw
            // OverflowException.
            val = Convert.ToByte(reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="byte"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref byte val, string key)
        {
            // Every keyed read follows one pattern. The first Read lands on the PropertyName token
            // and the second on its value. The name itself is not compared with key, so a mismatch
            // in order goes undetected here.
            _reader.Read(); // Access Property Name
            _reader.Read();
            // A JSON null converts to 0 through Convert, and out-of-range numbers throw.
            val = Convert.ToByte(_reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="byte"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref byte[] array, string key)
        {
            Serialize(ref array, key, SerializeByteAction);
        }

        /// <summary>
        /// Deserialization for <see cref="List{byte}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<byte> list, string key)
        {
            Serialize(ref list, key, SerializeByteAction);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, byte}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, byte> map, string key)
        {
            Serialize(ref map, key, SerializeByteAction);
        }



        /// <summary>
        /// Deserialization for <see cref="bool"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeBool(JsonTextReader reader, out bool val)
        {
            val = Convert.ToBoolean(reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="bool"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref bool val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();
            // Convert.ToBoolean accepts both a JSON boolean and a number; a number is true if it
            // is non-zero.
            val = Convert.ToBoolean(_reader.Value);
        }


        /// <summary>
        /// Deserialization for <see cref="bool"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref bool[] array, string key)
        {
            Serialize(ref array, key, SerializeBoolAction);
        }

        /// <summary>
        /// Deserialization for <see cref="List{bool}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<bool> list, string key)
        {
            Serialize(ref list, key, SerializeBoolAction);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, bool}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, bool> map, string key)
        {
            Serialize(ref map, key, SerializeBoolAction);
        }



        /// <summary>
        /// Deserialization for <see cref="uint"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeUint(JsonTextReader reader, out uint val)
        {
            val = Convert.ToUInt32(reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="uint"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref uint val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();
            // Negative numbers throw OverflowException for uint.
            val = Convert.ToUInt32(_reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="uint"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref uint[] array, string key)
        {
            Serialize(ref array, key, SerializeUintAction);
        }

        /// <summary>
        /// Deserialization for <see cref="List{uint}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<uint> list, string key)
        {
            Serialize(ref list, key, SerializeUintAction);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, uint}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, uint> map, string key)
        {
            Serialize(ref map, key, SerializeUintAction);
        }



        /// <summary>
        /// Deserialization for <see cref="int"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeInt(JsonTextReader reader, out int val)
        {
            val = Convert.ToInt32(reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="int"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref int val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();
            val = Convert.ToInt32(_reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="int"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref int[] array, string key)
        {
            Serialize(ref array, key, SerializeIntAction);
        }

        /// <summary>
        /// Deserialization for <see cref="List{int}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<int> list, string key)
        {
            Serialize(ref list, key, SerializeIntAction);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, int}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, int> map, string key)
        {
            Serialize(ref map, key, SerializeIntAction);
        }



        /// <summary>
        /// Deserialization for <see cref="long"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeLong(JsonTextReader reader, out long val)
        {
            val = Convert.ToInt64(reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="long"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref long val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();
            val = Convert.ToInt64(_reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="long"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref long[] array, string key)
        {
            Serialize(ref array, key, SerializeLongAction);
        }

        /// <summary>
        /// Deserialization for <see cref="List{long}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<long> list, string key)
        {
            Serialize(ref list, key, SerializeLongAction);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, long}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, long> map, string key)
        {
            Serialize(ref map, key, SerializeLongAction);
        }



        /// <summary>
        /// Deserialization for <see cref="float"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeFloat(JsonTextReader reader, out float val)
        {
            val = Convert.ToSingle(reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="float"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref float val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();
            // JSON numbers arrive as double or long from the reader. Convert narrows them to
            // float, so precision beyond float is lost.
            val = Convert.ToSingle(_reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="float"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref float[] array, string key)
        {
            Serialize(ref array, key, SerializeFloatAction);
        }

        /// <summary>
        /// Deserialization for <see cref="List{float}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<float> list, string key)
        {
            Serialize(ref list, key, SerializeFloatAction);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, float}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, float> map, string key)
        {
            Serialize(ref map, key, SerializeFloatAction);
        }



        /// <summary>
        /// Deserialization for <see cref="double"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeDouble(JsonTextReader reader, out double val)
        {
            val = Convert.ToDouble(reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="double"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref double val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();
            val = Convert.ToDouble(_reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="double"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref double[] array, string key)
        {
            Serialize(ref array, key, SerializeDoubleAction);
        }

        /// <summary>
        /// Deserialization for <see cref="List{double}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<double> list, string key)
        {
            Serialize(ref list, key, SerializeDoubleAction);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, double}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, double> map, string key)
        {
            Serialize(ref map, key, SerializeDoubleAction);
        }



        /// <summary>
        /// Deserialization for <see cref="string"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeString(JsonTextReader reader, out string val)
        {
            // Convert.ToString turns a JSON null into an empty string, not null.
            val = Convert.ToString(reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="string"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref string val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();
            // A JSON null comes back as an empty string here as well, not as null.
            val = Convert.ToString(_reader.Value);
        }

        /// <summary>
        /// Deserialization for <see cref="string"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref string[] array, string key)
        {
            Serialize(ref array, key, SerializeStringAction);
        }

        /// <summary>
        /// Deserialization for <see cref="List{string}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<string> list, string key)
        {
            Serialize(ref list, key, SerializeStringAction);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, string}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, string> map, string key)
        {
            Serialize(ref map, key, SerializeStringAction);
        }



        /// <summary>
        /// Deserialization for <see cref="Vector2"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeVector2(JsonTextReader reader, out Vector2 val)
        {
            // The out parameter must be assigned before it can be passed by ref to the component
            // reader.
            val = default(Vector2);
            Serialize(reader, ref val);
        }

        /// <summary>
        /// Deserialization for <see cref="Vector2"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Vector2 val, string key)
        {
            // The second Read lands on the vector's StartObject. The helper then consumes the
            // components, and the final Read moves onto the vector's EndObject, so the next
            // property read starts cleanly.
            _reader.Read(); // Access Property Name
            _reader.Read();
            Serialize(_reader, ref val);
            // Without this Read, the next property read would land on '}' instead of the next
            // name.
            _reader.Read();
        }

        /// <summary>
        /// Deserialization for <see cref="Vector2"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Vector2[] array, string key)
        {
            SerializeStructs(ref array, key, SerializeVector2Action);
        }

        /// <summary>
        /// Deserialization for <see cref="List{Vector2}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<Vector2> list, string key)
        {
            SerializeStructs(ref list, key, SerializeVector2Action);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, Vector2}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, Vector2> map, string key)
        {
            SerializeStructs(ref map, key, SerializeVector2Action);
        }

        /// <summary>
        /// Deserialization helper for <see cref="Vector2"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        private static void Serialize(JsonTextReader reader, ref Vector2 val)
        {
            // Components are read by position, not by name: x first, then y. The helper ends on
            // the last value token, not on EndObject, and callers must advance past the '}'
            // themselves.
            reader.Read(); // Access Property "x"
            reader.Read();
            val.x = Convert.ToSingle(reader.Value);
            reader.Read(); // Access Property "y"
            reader.Read();
            val.y = Convert.ToSingle(reader.Value);
        }



        /// <summary>
        /// Deserialization for <see cref="Vector3"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeVector3(JsonTextReader reader, out Vector3 val)
        {
            val = default(Vector3);
            Serialize(reader, ref val);
        }

        /// <summary>
        /// Deserialization for <see cref="Vector3"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Vector3 val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();
            Serialize(_reader, ref val);
            _reader.Read();
        }

        /// <summary>
        /// Deserialization for <see cref="Vector3"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Vector3[] array, string key)
        {
            SerializeStructs(ref array, key, SerializeVector3Action);
        }

        /// <summary>
        /// Deserialization for <see cref="List{Vector3}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<Vector3> list, string key)
        {
            SerializeStructs(ref list, key, SerializeVector3Action);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, Vector3}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, Vector3> map, string key)
        {
            SerializeStructs(ref map, key, SerializeVector3Action);
        }

        /// <summary>
        /// Deserialization helper for <see cref="Vector3"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        private static void Serialize(JsonTextReader reader, ref Vector3 val)
        {
            // The same positional rule applies here: x, y, z must appear in this order. The reader
            // is left on the z value.
            reader.Read(); // Access Property "x"
            reader.Read();
            val.x = Convert.ToSingle(reader.Value);
            reader.Read(); // Access Property "y"
            reader.Read();
            val.y = Convert.ToSingle(reader.Value);
            reader.Read(); // Access Property "z"
            reader.Read();
            val.z = Convert.ToSingle(reader.Value);
        }



        /// <summary>
        /// Deserialization for <see cref="Quaternion"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Quaternion val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();
            // Components are read positionally as x, y, z, w. The trailing Read then moves onto
            // the closing '}'.
            Serialize(_reader, ref val);
            _reader.Read();
        }

        /// <summary>
        /// Deserialization for <see cref="Quaternion"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Quaternion[] array, string key)
        {
            SerializeStructs(ref array, key, SerializeQuaternionAction);
        }

        /// <summary>
        /// Deserialization for <see cref="List{Quaternion}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref List<Quaternion> list, string key)
        {
            SerializeStructs(ref list, key, SerializeQuaternionAction);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, Quaternion}"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void Serialize(ref Dictionary<string, Quaternion> map, string key)
        {
            SerializeStructs(ref map, key, SerializeQuaternionAction);
        }

        /// <summary>
        /// Deserialization for <see cref="Quaternion"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        private static void SerializeQuaternion(JsonTextReader reader, out Quaternion val)
        {
            val = default(Quaternion);
            Serialize(reader, ref val);
        }

        /// <summary>
        /// Deserialization helper for <see cref="Quaternion"/>.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        private static void Serialize(JsonTextReader reader, ref Quaternion val)
        {
            // The order must be x, y, z, w, which matches how Quaternion's fields are listed. No
            // normalisation is applied to the four values read.
            reader.Read(); // Access Property "x"
            reader.Read();
            val.x = Convert.ToSingle(reader.Value);
            reader.Read(); // Access Property "y"
            reader.Read();
            val.y = Convert.ToSingle(reader.Value);
            reader.Read(); // Access Property "z"
            reader.Read();
            val.z = Convert.ToSingle(reader.Value);
            reader.Read(); // Access Property "w"
            reader.Read();
            val.w = Convert.ToSingle(reader.Value);
        }



        /// <summary>
        /// Deserialization for <see cref="ISerializable"/> objects.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void SerializeObject<T>(ref T val, string key, byte parentDataVersion = 0) where T : ISerializable
        {
            // After these two Reads the reader sits on the object's StartObject. val.Serialize
            // reads its members from there, and the final Read moves onto its EndObject.
            _reader.Read(); // Access Property Name
            _reader.Read();
            // For a struct T the members are written into the caller's variable through ref. For a
            // class T, val must already be non-null.
            val.Serialize(this, parentDataVersion);
            _reader.Read();
        }

        /// <summary>
        /// Deserialization for <see cref="ISerializable"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void SerializeObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            // Elements are collected into a list first, because the length is not known until
            // EndArray is reached.
            var data = new List<T>();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartArray) // Start Array
                ThrowArrayException(key);

            _reader.Read();
            // Each element starts on its StartObject. Serialize leaves the reader on its last
            // value, the first Read moves onto '}', and the second moves onto the next element or
            // onto EndArray.
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndArray && data.Count < MAX_ARRAY_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                var obj = new T();
                obj.Serialize(this, parentDataVersion);

                _reader.Read();
                data.Add(obj);
                _reader.Read();
            }
            // Stopping at the limit leaves the reader inside the array, so the data is treated as
            // invalid and an exception is thrown instead of continuing.
            if (data.Count == MAX_ARRAY_SIZE) // Too many elements
                ThrowArrayException(key);

            // When the existing array has the same length it is filled in place, so other holders
            // of that array see the new elements. Otherwise a new array replaces it.
            if (array == null || array.Length != data.Count)
                array = data.ToArray();
            else
                FillArray(array, data);
        }

        /// <summary>
        /// Deserialization for <see cref="ISerializable"/> <see cref="List{T}"/>s.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void SerializeObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            // An existing list is cleared and reused, not replaced, so references to it stay
            // valid. Its previous contents are lost even if reading then throws.
            if (list == null)
                list = new List<T>();
            else
                list.Clear();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartArray) // Start Array
                ThrowArrayException(key);

            _reader.Read();
            // The token walk is the same as in the array overload: one Read closes the element
            // object and one moves to the next element.
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndArray && list.Count < MAX_ARRAY_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                var obj = new T();
                obj.Serialize(this, parentDataVersion);

                _reader.Read();
                list.Add(obj);
                _reader.Read();
            }
            if (list.Count == MAX_ARRAY_SIZE) // Too many elements
                ThrowArrayException(key);
        }

        /// <summary>
        /// Deserialization for <see cref="ISerializable"/> <see cref="Dictionary{string, T}"/>s.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void SerializeObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0) where T : ISerializable, new()
        {
            // An existing map is cleared and reused. Its previous entries are gone even if reading
            // fails later.
            if (map == null)
                map = new Dictionary<string, T>();
            else
                map.Clear();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartObject) // Start Object
                ThrowObjectException(key);
            // The depth of the map's own '{' is kept, so that the EndObject of a nested value is
            // not taken for the end of the map.
            int depth = _reader.Depth;

            _reader.Read(); // Access Property
            // The loop continues past any EndObject that is deeper than the map itself and ends
            // only on the map's own closing brace or at the entry limit.
            for (var tokenType = _reader.TokenType; (tokenType != JsonToken.EndObject || depth < _reader.Depth) && map.Count < MAX_OBJECT_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                if (tokenType != JsonToken.PropertyName) // Key
                    ThrowObjectException(key);
                // The key is taken from the PropertyName token's value without advancing.
                SerializeStringAction(_reader, out string strKey);

                // Moves onto the value's StartObject, where the element's Serialize expects to
                // begin.
                _reader.Read();
                var obj = new T();
                obj.Serialize(this, parentDataVersion);
                // Dictionary.Add throws ArgumentException if the JSON contains the same key twice.
                map.Add(strKey, obj);
                // The first Read moves onto the element's EndObject, and the second moves onto the
                // next key or onto the map's EndObject.
                _reader.Read();
                _reader.Read();
            }
            // Reaching the entry limit aborts the read with an exception.
            if (map.Count == MAX_OBJECT_SIZE)
                ThrowObjectException(key);
        }
        


        /// <summary>
        /// Serializes the given <see cref="Span{byte}"/>.
        /// </summary>
        public void Serialize(ref Span<byte> val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartArray) // Start Array
                ThrowArrayException(key);

            // i counts the elements visited, so the limit check below works the same way as in the
            // list-based readers.
            int i = 0; // Max array size
            _reader.Read();
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndArray && i < MAX_ARRAY_SIZE; ++i) // Count Elements
            {
                val[i] = Convert.ToByte(_reader.Value);

                _reader.Read();
                tokenType = _reader.TokenType;
            }
            
            // Reaching the limit throws, as in the other array readers.
            if (i == MAX_ARRAY_SIZE) // Too many elements
                ThrowArrayException(key);
        }

        /// <summary>
        /// Serializes the given <see cref="Span{char}"/>.
        /// </summary>
        public void Serialize(ref Span<char> val, string key)
        {
            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartArray) // Start Array
                ThrowArrayException(key);

            int i = 0; // Max array size
            _reader.Read();
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndArray && i < MAX_ARRAY_SIZE; ++i) // Count Elements
            {
                val[i] = Convert.ToChar(_reader.Value);

                _reader.Read();
                tokenType = _reader.TokenType;
            }

            // Reaching the limit throws, as in the other array readers.
            if (i == MAX_ARRAY_SIZE) // Too many elements
                ThrowArrayException(key);
        }



        /// <summary>
        /// Deserialization for <see cref="ScriptableObject"/> that implement <see cref="ISerializable"/> arrays.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void SerializeScriptableObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new() 
        {
            // ScriptableObject types are read with the same token walk as SerializeObjects. Only
            // the construction of each element differs.
            var data = new List<T>();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartArray) // Start Array
                ThrowArrayException(key);

            _reader.Read();
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndArray && data.Count < MAX_ARRAY_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                // Unity objects derived from ScriptableObject must be created through
                // CreateInstance and not through new, so the new() constraint is not used for
                // construction.
                var obj = ScriptableObject.CreateInstance<T>();
                ((ISerializable)obj).Serialize(this, parentDataVersion);

                _reader.Read();
                data.Add(obj);
                _reader.Read();
            }
            if (data.Count == MAX_ARRAY_SIZE) // Too many elements
                ThrowArrayException(key);
            
            // Same-length arrays are filled in place, and the earlier instances in them are
            // dropped without being destroyed.
            if (array == null || array.Length != data.Count)
                array = data.ToArray();
            else 
                FillArray(array, data);
        }

        /// <summary>
        /// Deserialization for <see cref="ScriptableObject"/> that implement <see cref="ISerializable"/> <see cref="List{T}"/>s.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void SerializeScriptableObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            // The list is reused when present. Any instances it held are dropped, not destroyed.
            if (list == null)
                list = new List<T>();
            else
                list.Clear();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartArray) // Start Array
                ThrowArrayException(key);

            _reader.Read();
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndArray && list.Count < MAX_ARRAY_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                var obj = ScriptableObject.CreateInstance<T>();
                ((ISerializable)obj).Serialize(this, parentDataVersion);

                _reader.Read();
                list.Add(obj);
                _reader.Read();
            }
            if (list.Count == MAX_ARRAY_SIZE) // Too many elements
                ThrowArrayException(key);
        }

        /// <summary>
        /// Deserialization for <see cref="ScriptableObject"/> that implement <see cref="ISerializable"/> <see cref="Dictionary{string, T}"/>s.
        /// </summary>
        /// <param name="val">Parameter to deserialize</param>
        /// <param name="key">Key of the parameter</param>
        public void SerializeScriptableObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
        {
            if (map == null)
                map = new Dictionary<string, T>();
            else
                map.Clear();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartObject) // Start Object
                ThrowObjectException(key);
            // The map's own depth is recorded so that nested closing braces inside an element do
            // not end the loop.
            int depth = _reader.Depth;

            _reader.Read(); // Access Property
            for (var tokenType = _reader.TokenType; (tokenType != JsonToken.EndObject || depth < _reader.Depth) && map.Count < MAX_OBJECT_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                if (tokenType != JsonToken.PropertyName) // Key
                    ThrowObjectException(key);
                SerializeStringAction(_reader, out string strKey);

                _reader.Read();
                var obj = ScriptableObject.CreateInstance<T>();
                ((ISerializable)obj).Serialize(this, parentDataVersion);
                // Duplicate keys in the JSON make Add throw.
                map.Add(strKey, obj);
                _reader.Read();
                _reader.Read();
            }
            if (map.Count == MAX_OBJECT_SIZE)
                ThrowObjectException(key);
        }

        #endregion


        #region (HELPER METHODS)

        /// <summary>
        /// Fills the specified array.
        /// </summary>
        /// <param name="arrayToFill">The array to be filled with serialized data</param>
        /// <param name="data">The data list you want inject in your array</param>
        private void FillArray<T>(T[] arrayToFill, List<T> data)
        {
            // The loop runs over the target's length. Callers only call this when data has exactly
            // that many items.
            var len = arrayToFill.Length;

            for (var i = 0; i < len; ++i)
                arrayToFill[i] = data[i];
        }

        /// <summary>
        /// Deserialization for arrays.
        /// </summary>
        private void Serialize<T>(ref T[] array, string key, SerializeAction<T> serliazeAction)
        {
            // This helper is for single-token elements. Each action reads the current value
            // without advancing, and one Read per element moves to the next.
            var data = new List<T>();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartArray) // Start Array
                ThrowArrayException(key);

            _reader.Read();
            // An empty array ends immediately, because the first token after '[' is EndArray. The
            // result is then an empty array.
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndArray && data.Count < MAX_ARRAY_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                serliazeAction(_reader, out var o);
                data.Add(o);
                _reader.Read();
            }
            if (data.Count == MAX_ARRAY_SIZE) // Too many elements
                ThrowArrayException(key);

            // A same-length array is overwritten in place. Otherwise the reference is replaced
            // with a new array.
            if (array == null || array.Length != data.Count)
                array = data.ToArray();
            else
                FillArray(array, data);
        }

        /// <summary>
        /// Deserialization for <see cref="List{T}"/>s.
        /// </summary>
        private void Serialize<T>(ref List<T> list, string key, SerializeAction<T> serializeAction)
        {
            // The list is cleared and reused when it is non-null.
            if (list == null)
                list = new List<T>();
            else
                list.Clear();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartArray) // Start Array
                ThrowArrayException(key);

            _reader.Read();
            // One Read per element suffices here, because primitive values are a single token.
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndArray && list.Count < MAX_ARRAY_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                serializeAction(_reader, out var o);
                list.Add(o);
                _reader.Read();
            }
            if (list.Count == MAX_ARRAY_SIZE) // Too many elements
                ThrowArrayException(key);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, T}"/>s.
        /// </summary>
        private void Serialize<T>(ref Dictionary<string, T> map, string key, SerializeAction<T> serializeAction)
        {
            // This helper is for maps whose values are single tokens. The value reader does not
            // advance, so one Read moves on to the next key.
            if (map == null)
                map = new Dictionary<string, T>();
            else
                map.Clear();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartObject) // Start Object
                ThrowObjectException(key);

            _reader.Read(); // Access Property
            // No depth tracking is needed here, because values are single tokens and the only
            // EndObject that can appear is the map's own.
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndObject && map.Count < MAX_OBJECT_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                if (tokenType != JsonToken.PropertyName) // Key
                    ThrowObjectException(key);
                // The key is read from the PropertyName token itself.
                SerializeStringAction(_reader, out string strKey);

                // Moves from the key onto its value token.
                _reader.Read();
                serializeAction(_reader, out var o);
                // A repeated key makes Add throw ArgumentException.
                map.Add(strKey, o);
                _reader.Read();
            }
            if (map.Count == MAX_OBJECT_SIZE)
                ThrowObjectException(key);
        }

        /// <summary>
        /// Deserialization for <see cref="Dictionary{string, T}"/>s.
        /// </summary>
        private void SerializeStructs<T>(ref Dictionary<string, T> map, string key, SerializeAction<T> serializeAction)
        {
            // This helper is for maps whose values are vectors or quaternions. Each value spans a
            // whole object, so after the action two Reads are needed: onto its '}', then onto the
            // next key.
            if (map == null)
                map = new Dictionary<string, T>();
            else
                map.Clear();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartObject) // Start Object
                ThrowObjectException(key);

            _reader.Read(); // Access Property
            // The map's end is detected without a depth check. This works because the struct
            // reader consumes its components and the extra Read consumes the value's own EndObject
            // before the condition is tested again.
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndObject && map.Count < MAX_OBJECT_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                if (tokenType != JsonToken.PropertyName) // Key
                    ThrowObjectException(key);
                SerializeStringAction(_reader, out string strKey);

                // Moves onto the value's StartObject, where the component reader begins.
                _reader.Read();
                serializeAction(_reader, out var obj);
                map.Add(strKey, obj);
                // The first Read moves onto the struct's '}', and the second moves onto the next
                // key or the map's '}'.
                _reader.Read();
                _reader.Read();
            }
            if (map.Count == MAX_OBJECT_SIZE)
                ThrowObjectException(key);
        }

        /// <summary>
        /// Deserialization for arrays.
        /// </summary>
        private void SerializeStructs<T>(ref T[] array, string key, SerializeAction<T> serliazeAction)
        {
            // This helper is for arrays of vectors or quaternions. Each element is an object, so
            // after the component reader two Reads move past its '}' and on to the next element.
            var data = new List<T>();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartArray) // Start Array
                ThrowArrayException(key);

            _reader.Read();
            // Each element begins on its StartObject. The component reader's first Read then lands
            // on the "x" name.
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndArray && data.Count < MAX_ARRAY_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                serliazeAction(_reader, out var o);
                _reader.Read();
                data.Add(o);
                _reader.Read();
            }
            if (data.Count == MAX_ARRAY_SIZE) // Too many elements
                ThrowArrayException(key);

            // A same-length target is filled in place. Otherwise a new array is assigned.
            if (array == null || array.Length != data.Count)
                array = data.ToArray();
            else
                FillArray(array, data);
        }

        /// <summary>
        /// Deserialization for <see cref="List{T}"/>s.
        /// </summary>
        private void SerializeStructs<T>(ref List<T> list, string key, SerializeAction<T> serliazeAction)
        {
            // This is the list counterpart of the struct-array helper, and it uses the same
            // two-Read step per element.
            if (list == null)
                list = new List<T>();
            else
                list.Clear();

            _reader.Read(); // Access Property Name
            _reader.Read();

            if (_reader.TokenType != JsonToken.StartArray) // Start Array
                ThrowArrayException(key);

            _reader.Read();
            // The loop ends on the list's EndArray, or on reaching the limit, which then throws.
            for (var tokenType = _reader.TokenType; tokenType != JsonToken.EndArray && list.Count < MAX_ARRAY_SIZE; tokenType = _reader.TokenType) // Count Elements
            {
                serliazeAction(_reader, out var o);
                _reader.Read();
                list.Add(o);
                _reader.Read();
            }
            if (list.Count == MAX_ARRAY_SIZE) // Too many elements
                ThrowArrayException(key);
        }

        private void ThrowArrayException(string key)
        {
            // The same message is used both for a missing '[' and for exceeding the limit, so the
            // text names both causes.
            throw new Exception("The array '" + key + "' is incorrectly formed (missing '[' or ']' or maybe a version issue) " +
                string.Format("or contains too much elements (more than {0}).", MAX_ARRAY_SIZE));
        }

        private void ThrowObjectException(string key)
        {
            // The same message is used both for a missing '{' or a non-name token where a key is
            // expected, and for exceeding the entry limit.
            throw new Exception("The object '" + key + "' is incorrectly formatted (missing '{' or '}' or maybe a version issue) " +
                string.Format("or contains too much elements (more than {0}).", MAX_OBJECT_SIZE));
        }


        #endregion
    }
}
