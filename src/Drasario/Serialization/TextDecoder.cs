/*
 * Reads values back from line-based text. Each ref overload parses one or more lines from a
 * StringReader over Data and assigns the result to the caller's variable. Open must run first: it
 * creates the reader and immediately reads the version line, and Close drops the reader so the
 * decoder can be opened again. Scalars come from lines that begin with the key plus two more
 * characters, and collections come from a count line followed by their elements. Objects read
 * themselves by calling back into these overloads through ISerializable.Serialize, and the static
 * SerializeAll helpers wrap the Open, SerializeObject and Close sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasario.Serialization {
	public class TextDecoder : ISerializer, IVersionable
	{
		// ==========================================================================
		// KEYS & VALUES
		// ==========================================================================
		protected static readonly string KEY_VERSION    = "version";

		/// <summary>
		/// These are the prefixes expected on every dictionary entry's name line and value line,
		/// whatever key the caller passed for the dictionary itself.
		/// </summary>
		private static readonly string KEY_STRING		= "key";
        private static readonly string VALUE_STRING     = "value";

		// ==========================================================================
		// CONSTRUCTORS / DESTRUCTOR
		// ==========================================================================
		public TextDecoder() {}
        /// <summary>
        /// The text is only stored here; no reading happens until Open.
        /// </summary>
        public TextDecoder(string data) { _data = data; }
		/// <summary>
		/// The finalizer calls Close so that an instance dropped while open still closes its
		/// reader; Close does nothing when the decoder is already closed.
		/// </summary>
		~TextDecoder() { Close(); }

        // =========================================================================
        // PUBLIC - QUICK SERIALIZATION
        // =========================================================================
        public static bool SerializeAll<T>(string data, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable {
            // use string decoder
            TextDecoder serializer = new TextDecoder(data);

            // serialize the data
            return SerializeAll<T>(serializer, ref obj, key, parentDataVersion);
        }

        /// <summary>
        /// Borrows an existing decoder for one string: Data is swapped in, the object is read, and
        /// Data is set back to null once the read returns normally, so the decoder does not keep
        /// the text afterwards.
        /// </summary>
        public static bool SerializeAll<T>(TextDecoder serializer, string data, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable {
            // set the data
            serializer.Data = data;

            // serialize the data
            bool result = SerializeAll<T>(serializer, ref obj, key, parentDataVersion);

            // clear the data
            serializer.Data = null;

            // return the result
            return result;
        }

        /// <summary>
        /// Returns false without reading when the decoder is already open, because Open refuses a
        /// second reader. Exceptions from Open or from the object's own reading reach the caller,
        /// and the finally block closes the reader in either case so the same decoder can be opened
        /// again.
        /// </summary>
        public static bool SerializeAll<T>(TextDecoder serializer, ref T obj, string key, byte parentDataVersion = 0) where T : ISerializable {
            // open the serializer
            if (!serializer.Open())
                return false;

            // serialize the object
            try {
                // Whether key is empty decides whether SerializeObject consumes a header line
                // before the object's fields.
                serializer.SerializeObject<T>(ref obj, key, parentDataVersion);
            } finally {
                // close the serializer
                serializer.Close();
            }

            // no error occured
            return true;
        }

        // =========================================================================
        // PUBLIC - ACCCESSORS
        // =========================================================================
        protected byte _currentVersion;
        /// <summary>
        /// Changing Data on an open decoder does not affect the reader already created; the new
        /// text is used at the next Open.
        /// </summary>
        public virtual string Data { get { return _data; } set { _data = value; } }
		/// <summary>
		/// A null reader marks the decoder as closed; Open, Close and SerializeAll all depend on
		/// this test.
		/// </summary>
		protected TextReader _stream;
		private string _data;

        /// <summary>
        /// Creating the reader and reading the version happen together, so GetCurrentVersion is
        /// valid as soon as Open returns true.
        /// </summary>
        public virtual bool Open() {
            // check if the stream is opened
            if (_stream != null)
                return false;

            // create a new string reader to store desired data
            _stream = new StringReader(_data);

            // serialize the version
            try {
                // The first line must hold the version under the key version. byte.Parse rejects
                // anything outside 0 to 255; for example, 300 throws OverflowException.
                Serialize(ref _currentVersion, KEY_VERSION);
            } catch {
                // Closing before rethrowing leaves the decoder in the closed state, so it can be
                // reopened after a malformed version line.
                Close();
                throw;
            }

            // done
            return true;
        }

        /// <summary>
        /// After the first call, repeated calls do nothing, which the finalizer and SerializeAll
        /// rely on.
        /// </summary>
        public void Close() {
            // check if the stream is closed
            if (_stream == null)
                return;

            // close the stream
            _stream.Close();
            _stream = null;
        }

        // =========================================================================
        // PUBLIC - ISerializer
        // =========================================================================
        public byte GetCurrentVersion() { return _currentVersion; }
        /// <summary>
        /// This decoder only reads, so every overload assigns into its ref argument and never emits
        /// anything.
        /// </summary>
        public virtual bool IsReading() { return true; }
        public virtual bool IsWriting() { return false; }

        // =========================================================================
        // PUBLIC - PRIMITIVE
        // =========================================================================
        public virtual void Serialize(ref byte val, string key) { val = byte.Parse(ExtractTextToParse(key)); }
        /// <summary>
        /// Expects a count line under key, then that many lines each under the same key; with count
        /// 3, four lines are consumed. An array of the right length is reused and overwritten, and
        /// any other array, including null, is replaced.
        /// </summary>
        public virtual void Serialize(ref byte[] array, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new byte[size];

            // serialize array
            for (int i = 0; i < size; i++)
                Serialize(ref array[i], key);
        }
        /// <summary>
        /// The list is cleared and refilled rather than replaced, so other holders of the same list
        /// see the new contents; its capacity only ever grows.
        /// </summary>
        public virtual void Serialize(ref List<byte> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<byte>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                byte temp = 0;
                Serialize(ref temp, key);
                list.Add(temp);
            }
        }
        /// <summary>
        /// Each entry takes two lines: one with the key prefix holding the entry's name, then one
        /// with the value prefix holding the parsed value. Dictionary.Add throws ArgumentException
        /// on a repeated name, so a duplicate entry in the text aborts the read partway, leaving
        /// the map partly filled.
        /// </summary>
        public void Serialize(ref Dictionary<string, byte> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, byte>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                byte theValue = 0; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        /// <summary>
        /// bool.Parse accepts true or false in any letter case, with surrounding whitespace; any
        /// other text throws FormatException.
        /// </summary>
        public virtual void Serialize(ref bool val, string key) { val = bool.Parse(ExtractTextToParse(key)); }
        public virtual void Serialize(ref bool[] array, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new bool[size];

            // serialize array
            for (int i = 0; i < size; i++)
                Serialize(ref array[i], key);
        }
        public virtual void Serialize(ref List<bool> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<bool>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                bool temp = false;
                Serialize(ref temp, key);
                list.Add(temp);
            }
        }
        public void Serialize(ref Dictionary<string, bool> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, bool>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                bool theValue = false; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        /// <summary>
        /// A negative value such as -1 makes uint.Parse throw OverflowException.
        /// </summary>
        public virtual void Serialize(ref uint val, string key) { val = uint.Parse(ExtractTextToParse(key)); }
        public virtual void Serialize(ref uint[] array, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new uint[size];

            // serialize array
            for (int i = 0; i < size; i++)
                Serialize(ref array[i], key);
        }
        public virtual void Serialize(ref List<uint> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<uint>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                uint temp = 0;
                Serialize(ref temp, key);
                list.Add(temp);
            }
        }
        public void Serialize(ref Dictionary<string, uint> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, uint>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                uint theValue = 0; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        public virtual void Serialize(ref int val, string key) { val = int.Parse(ExtractTextToParse(key)); }
        public virtual void Serialize(ref int[] array, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new int[size];

            // serialize array
            for (int i = 0; i < size; i++)
                Serialize(ref array[i], key);
        }
        public virtual void Serialize(ref List<int> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<int>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                int temp = 0;
                Serialize(ref temp, key);
                list.Add(temp);
            }
        }
        public void Serialize(ref Dictionary<string, int> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, int>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                int theValue = 0; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        public virtual void Serialize(ref long val, string key) { val = long.Parse(ExtractTextToParse(key)); }
        public virtual void Serialize(ref long[] array, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new long[size];

            // serialize array
            for (int i = 0; i < size; i++)
                Serialize(ref array[i], key);
        }
        public virtual void Serialize(ref List<long> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<long>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                long temp = 0;
                Serialize(ref temp, key);
                list.Add(temp);
            }
        }
        public void Serialize(ref Dictionary<string, long> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, long>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                long theValue = 0; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        /// <summary>
        /// float.Parse uses the current culture, so the decimal separator expected in the text
        /// follows the thread's culture setting; the same holds for every float and double read in
        /// this class.
        /// </summary>
        public virtual void Serialize(ref float val, string key) { val = float.Parse(ExtractTextToParse(key)); }
        public virtual void Serialize(ref float[] array, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new float[size];

            // serialize array
            for (int i = 0; i < size; i++)
                Serialize(ref array[i], key);
        }
        public virtual void Serialize(ref List<float> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<float>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                float temp = 0;
                Serialize(ref temp, key);
                list.Add(temp);
            }
        }
        public void Serialize(ref Dictionary<string, float> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, float>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                float theValue = 0; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        public virtual void Serialize(ref double val, string key) { val = double.Parse(ExtractTextToParse(key)); }
        public virtual void Serialize(ref double[] array, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new double[size];

            // serialize array
            for (int i = 0; i < size; i++) 
                Serialize(ref array[i], key);
        }
        public virtual void Serialize(ref List<double> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<double>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                double temp = 0;
                Serialize(ref temp, key);
                list.Add(temp);
            }
        }
        public void Serialize(ref Dictionary<string, double> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, double>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                double theValue = 0; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        /// <summary>
        /// The string is the whole remainder of the line after the key and two characters, so it
        /// cannot contain a line break.
        /// </summary>
        public virtual void Serialize(ref string val, string key) { val = ExtractTextToParse(key); }
        /// <summary>
        /// Only the count line carries the key; each element is a bare line taken whole. If the
        /// text ends early, ReadLine returns null and that null is stored as the element.
        /// </summary>
        public virtual void Serialize(ref string[] array, string key) {
            // extract the array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new string[size];

            // serialize array
            for (int i = 0; i < size; i++)
                array[i] = _stream.ReadLine();
        }
        /// <summary>
        /// Elements are bare lines as in the string array overload, so no prefix is stripped from
        /// them.
        /// </summary>
        public virtual void Serialize(ref List<string> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<string>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                string temp = _stream.ReadLine();
                list.Add(temp);
            }
        }
        /// <summary>
        /// Unlike the string array and list, each value here goes through the keyed string
        /// overload, so its line must carry the value prefix.
        /// </summary>
        public void Serialize(ref Dictionary<string, string> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, string>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                string theValue = string.Empty; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        // =========================================================================
        // PUBLIC - UNITY
        // =========================================================================
        public virtual void Serialize(ref Vector2 val, string key) { _stream.ReadLine();/* Unused key line*/ 	val.x = float.Parse(_stream.ReadLine()); val.y = float.Parse(_stream.ReadLine()); }
        /// <summary>
        /// Vector arrays have no per-element key line: after the count line, each element is its
        /// component lines in x, y order, so two elements take four bare lines.
        /// </summary>
        public virtual void Serialize(ref Vector2[] array, string key) {
            // extract the array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new Vector2[size];

            // serialize array
            for (int i = 0; i < size; i++) {
                array[i].x = float.Parse(_stream.ReadLine());
                array[i].y = float.Parse(_stream.ReadLine());
            }
        }
        /// <summary>
        /// The layout matches the Vector2 array: a count line, then x and y as bare lines for each
        /// element.
        /// </summary>
        public virtual void Serialize(ref List<Vector2> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<Vector2>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                Vector2 temp = Vector2.zero;
                temp.x = float.Parse(_stream.ReadLine());
                temp.y = float.Parse(_stream.ReadLine());
                list.Add(temp);
            }
        }
        /// <summary>
        /// Each entry is a name line followed by the single Vector2 overload, which discards one
        /// line (here the value line) before reading x and y, so each entry spans four lines.
        /// </summary>
        public void Serialize(ref Dictionary<string, Vector2> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, Vector2>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                Vector2 theValue = Vector2.zero; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        /// <summary>
        /// The first line is discarded without being compared with key, then x, y and z are parsed
        /// from the next three bare lines.
        /// </summary>
        public virtual void Serialize(ref Vector3 val, string key) { _stream.ReadLine();/* Unused key line*/ 	val.x = float.Parse(_stream.ReadLine()); val.y = float.Parse(_stream.ReadLine()); val.z = float.Parse(_stream.ReadLine()); }
        /// <summary>
        /// After the count line, each element takes three bare lines in x, y, z order.
        /// </summary>
        public virtual void Serialize(ref Vector3[] array, string key) {
            // extract the array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new Vector3[size];

            // serialize array
            for (int i = 0; i < size; i++) {
                array[i].x = float.Parse(_stream.ReadLine());
                array[i].y = float.Parse(_stream.ReadLine());
                array[i].z = float.Parse(_stream.ReadLine());
            }
        }
        public virtual void Serialize(ref List<Vector3> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<Vector3>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                Vector3 temp = Vector3.zero;
                temp.x = float.Parse(_stream.ReadLine());
                temp.y = float.Parse(_stream.ReadLine());
                temp.z = float.Parse(_stream.ReadLine());
                list.Add(temp);
            }
        }
        /// <summary>
        /// Each entry spans five lines: name, value, then x, y and z.
        /// </summary>
        public void Serialize(ref Dictionary<string, Vector3> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, Vector3>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                Vector3 theValue = Vector3.zero; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        /// <summary>
        /// Reads one discarded header line, then x, y, z and w in that order; the parsed components
        /// are assigned as read, with no normalisation.
        /// </summary>
        public virtual void Serialize(ref Quaternion val, string key) { _stream.ReadLine();/* Unused key line*/ 	val.x = float.Parse(_stream.ReadLine()); val.y = float.Parse(_stream.ReadLine()); val.z = float.Parse(_stream.ReadLine()); val.w = float.Parse(_stream.ReadLine()); }
        /// <summary>
        /// After the count line, each element takes four bare lines, with no header line.
        /// </summary>
        public virtual void Serialize(ref Quaternion[] array, string key) {
            // extract the array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new Quaternion[size];

            // serialize array
            for (int i = 0; i < size; i++) {
                array[i].x = float.Parse(_stream.ReadLine());
                array[i].y = float.Parse(_stream.ReadLine());
                array[i].z = float.Parse(_stream.ReadLine());
                array[i].w = float.Parse(_stream.ReadLine());
            }
        }
        public virtual void Serialize(ref List<Quaternion> list, string key) {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<Quaternion>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                // Starting from identity does not affect the result, because all four components
                // are overwritten.
                Quaternion temp = Quaternion.identity;
                temp.x = float.Parse(_stream.ReadLine());
                temp.y = float.Parse(_stream.ReadLine());
                temp.z = float.Parse(_stream.ReadLine());
                temp.w = float.Parse(_stream.ReadLine());
                list.Add(temp);
            }
        }
        /// <summary>
        /// Each entry spans six lines: name, value, then the four components.
        /// </summary>
        public void Serialize(ref Dictionary<string, Quaternion> map, string key) {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, Quaternion>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                Quaternion theValue = Quaternion.identity; Serialize(ref theValue, VALUE_STRING);

                map.Add(theKey, theValue);
            }
        }

        // =========================================================================
        // PUBLIC - SERIALIZABLE
        // =========================================================================
        public virtual void SerializeObject<T>(ref T val, string key, byte parentDataVersion = 0) where T : ISerializable {
            // serialize the key line
            if (key != "")
                _stream.ReadLine();

            // serialize the object
            val.Serialize(this, parentDataVersion);
        }
        /// <summary>
        /// The array is created or reused as with the primitive arrays, but every element is
        /// replaced by a new T that reads its own fields right after the count line. There is no
        /// per-element header line, unlike SerializeObject with a non-empty key.
        /// </summary>
        public virtual void SerializeObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ISerializable, new() {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new T[size];

            // serialize array
            for (int i = 0; i < size; i++) {
                // Existing elements are not reused even when the array itself is kept.
                array[i] = new T();
                array[i].Serialize(this, parentDataVersion);
            }
        }
        /// <summary>
        /// Each element is built with new T and reads its own fields in sequence, with no header
        /// line between elements.
        /// </summary>
        public virtual void SerializeObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0)  where T : ISerializable, new() {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<T>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                T temp = new T();
                temp.Serialize(this, parentDataVersion);
                list.Add(temp);
            }
        }
        /// <summary>
        /// Each entry is a name line with the key prefix, followed directly by the object's own
        /// fields; unlike the primitive dictionaries, there is no value line.
        /// </summary>
        public void SerializeObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0)
            where T : ISerializable, new() {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, T>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                string theKey = ExtractTextToParse(KEY_STRING);

                T theValue = new T();
                theValue.Serialize(this, parentDataVersion);

                map.Add(theKey, theValue);
            }
        }

        // =========================================================================
        // PUBLIC - SCRIPTABLE OBJECTS
        // =========================================================================
        public virtual void SerializeScriptableObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new() {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (array == null || array.Length != size)
                array = new T[size];

            // serialize array
            for (int i = 0; i < size; i++) {
                // Unity expects ScriptableObject instances to be created through CreateInstance
                // rather than a constructor, so the new() constraint is not used to build elements
                // here.
                array[i] = ScriptableObject.CreateInstance<T>();
                array[i].Serialize(this, parentDataVersion);
            }
        }
        public virtual void SerializeScriptableObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new() {
            // decompress array size
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle arrays
            if (list == null)
                list = new List<T>(size);
            else {
                list.Clear();
                if (list.Capacity < size)
                    list.Capacity = size;
            }

            // serialize array
            for (int i = 0; i < size; i++) {
                // As with the array form, each element is a fresh instance that reads its fields
                // straight after the previous one.
                T temp = ScriptableObject.CreateInstance<T>();
                temp.Serialize(this, parentDataVersion);
                list.Add(temp);
            }
        }
        public void SerializeScriptableObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0)
            where T : ScriptableObject, ISerializable, new() {
            // decompress dictionary info
            int size = int.Parse(ExtractTextToParse(key));

            // make sure to handle maps
            if (map == null)
                map = new Dictionary<string, T>();
            else
                map.Clear();

            // serialize map
            for (int i = 0; i < size; i++) {
                // The layout matches SerializeObjects for dictionaries: a name line, then the
                // instance's own fields.
                string theKey = ExtractTextToParse(KEY_STRING);

                T theValue = ScriptableObject.CreateInstance<T>();
                theValue.Serialize(this, parentDataVersion);

                map.Add(theKey, theValue);
            }
        }


        // =========================================================================
        // PRIVATE
        // =========================================================================
        private string ExtractTextToParse(string key) {
            // The line is not checked to begin with key; only the key's length is used to find
            // where the value starts. For example, with key hp the first four characters are
            // dropped.
            string text = _stream.ReadLine();

            try {
                // A null line at the end of the text, or a line shorter than key.Length + 2,
                // throws here; the catch logs the line and key and then rethrows.
                return text.Substring(key.Length + 2);
            } catch(Exception e) {
                Debug.Log("line " + text + " Key " + key + " : " + e.Message);
                throw e;
            }
        }



        /// <summary>
        /// Byte spans cannot be read by this decoder, so every call throws.
        /// </summary>
        public void Serialize(ref Span<byte> val, string key) {
            throw new NotSupportedException();
        }

        public void Serialize(ref Span<char> val, string key) {
            // Reads raw characters from the current position, with no key or count line. Up to
            // val.Length characters are filled; the returned count is not used, so after a short
            // read the rest of the span keeps its previous contents.
            _stream.Read(val);
        }
    }
}
