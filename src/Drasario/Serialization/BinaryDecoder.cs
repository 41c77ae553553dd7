/*
 * Reads typed values back out of a byte buffer in the fixed order they were written, as the
 * reading side of a two-way serializer interface whose ISerializable objects drive the calls
 * through their own Serialize methods. SerializeAll attaches a buffer, Open builds a
 * SerializationReader over it and reads a leading version byte, SerializeObject hands the decoder
 * to the root object, and Close drops the reader. Every array, list and map is stored as an Int32
 * count followed by its elements, and maps read a string key before each value. No shown method
 * uses the key argument to find data, so fields must be read in exactly the order they were
 * written. The reader and the version byte are instance state, so one instance decodes one buffer
 * at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Serialization {

    /// <summary>
    /// IsReading returns true and IsWriting returns false, so shared Serialize code in data classes
    /// can branch on direction while calling the same overloads.
    /// </summary>
    public class BinaryDecoder : ISerializer, IVersionable
	{
		/// <summary>
		/// Filled by Open from the first byte of the buffer; it keeps the last value read after
		/// Close until the next Open.
		/// </summary>
		private byte _currentVersion;
        /// <summary>
        /// Non-null exactly while the decoder is open; Open uses it to refuse a second open and
        /// Close uses it to return early when already closed.
        /// </summary>
        protected SerializationReader _reader;

        /// <summary>
        /// May be null; ReadLength applies its upper bound on counts only when a buffer is
        /// attached.
        /// </summary>
        private byte[] _data;

		public byte[] Data { get => _data; set => _data = value; }

        public BinaryDecoder()
        {
        }

        public BinaryDecoder( byte[] data )
        {
            _data = data;
        }

        /// <summary>
        /// A fresh decoder has no reader yet, so Open cannot report "already open" here; this
        /// overload either returns true or lets an exception from reading escape.
        /// </summary>
        public static bool SerializeAll<T>( byte[] data, ref T obj, string key, byte parentDataVersion = 0 ) where T: ISerializable
        {
            return SerializeAll(new BinaryDecoder(data), ref obj, key, parentDataVersion);
        }

        public static bool SerializeAll<T>( BinaryDecoder serializer, byte[] data, ref T obj, string key, byte parentDataVersion = 0 ) where T: ISerializable
        {
            // Data is attached only for this call and cleared afterwards, so a shared decoder does
            // not keep the buffer alive; an exception in the read skips the clear.
            serializer.Data = data;
            var isSerialized = SerializeAll( serializer, ref obj, key, parentDataVersion );
            serializer.Data = null;
            return isSerialized;
        }

        /// <summary>
        /// Returns false without reading anything when this instance is already open, for example
        /// when called again on the same decoder from inside an object's Serialize.
        /// </summary>
        public static bool SerializeAll<T>( BinaryDecoder serializer, ref T obj, string key, byte parentDataVersion = 0 ) where T: ISerializable
        {
            if (serializer.Open() == false)
            {
                return false;
            }

            // Close runs even if the object's Serialize throws, so the next Open on this instance
            // can read again.
            try
            {
                // Reads into the existing obj rather than creating one, so a reference-type obj
                // must already be non-null.
                serializer.SerializeObject(ref obj, key, parentDataVersion);
            }
            finally
            {
                serializer.Close();
            }
            return true;
        }

		static readonly string KEY_VERSION = "version";
		/// <summary>
		/// Reading the version byte first is part of the format, so every buffer must begin with it
		/// before any object data.
		/// </summary>
		public bool Open()
        {
            if (_reader != null)
            {
                return false;
            }

            _reader = new SerializationReader(_data);

            try
            {
                this.Serialize( ref _currentVersion, KEY_VERSION );
            }
            catch
            {
                // Closing before rethrowing clears _reader, so a failed Open does not leave the
                // instance stuck in the open state.
                Close();
                throw;
            }

            return true;
		}
		
        /// <summary>
        /// Safe to call more than once; a second call finds _reader null and returns.
        /// </summary>
        public void Close()
        {
            if (_reader == null)
            {
                return;
            }

            _reader.Close();
            _reader = null;
        }

		public byte GetCurrentVersion()
		{
			return _currentVersion;
		}

		public bool IsReading()
		{
			return true;
		}

		public bool IsWriting()
		{
			return false;
		}

		/// <summary>
		/// Reads an element count and rejects negatives and counts above the buffer size in bytes,
		/// which keeps the later allocations bounded. Example: with a 10-byte buffer a count of 11
		/// throws here, while a count of 10 passes even for ints that need 40 bytes, and the
		/// shortage surfaces later in the reader itself.
		/// </summary>
		private int ReadLength()
		{
			int length = _reader.ReadInt32();
			if (length < 0 || (_data != null && length > _data.Length))
			{
				throw new System.IO.InvalidDataException( "Invalid element count in serialized data: " + length );
			}
			return length;
		}

		public void Serialize( ref byte val, string key )
		{
			val = _reader.ReadByte();
		}

		/// <summary>
		/// An array of the right length is reused and overwritten; otherwise a new array replaces
		/// it, so the caller's reference can change. The bytes are read in one block through a
		/// span.
		/// </summary>
		public void Serialize( ref byte[] array, string key )
		{
			int length = ReadLength();

			if (array == null || array.Length != length)
			{
				array = new byte[ length ];
			}

            _reader.Read((Span<byte>)array);
		}

		/// <summary>
		/// An existing list keeps its identity: it is cleared and grown to at least the count
		/// before filling, so other holders of it see the new contents.
		/// </summary>
		public void Serialize( ref List<byte> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<byte>( length );
			}
			else
			{
				list.Clear();
				if (list.Capacity < length)
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				list.Add( _reader.ReadByte() );
			}
		}

		/// <summary>
		/// Dictionary.Add throws on a repeated key, leaving the map holding only the entries read
		/// before the duplicate.
		/// </summary>
		public void Serialize( ref Dictionary<string, byte> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, byte>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				string k = _reader.ReadString();
				var v = _reader.ReadByte();
				map.Add( k,v  );
			}
		}

		public void Serialize( ref bool val, string key )
		{
			val = _reader.ReadBoolean();
		}

		/// <summary>
		/// Each bool is read one at a time, so the array is filled in the same order the writer
		/// produced it.
		/// </summary>
		public void Serialize( ref bool[] array, string key )
		{
			int length = ReadLength();

			if (array == null || array.Length != length)
			{
				array = new bool[ length ];
			}

			for( int i = 0; i < length; ++i )
			{
				array[ i ] = _reader.ReadBoolean();
			}
		}

		public void Serialize( ref List<bool> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<bool>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				list.Add( _reader.ReadBoolean() );
			}
		}

		public void Serialize( ref Dictionary<string, bool> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, bool>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				string k = _reader.ReadString();
				var v = _reader.ReadBoolean();
				map.Add( k,v  );
			}
		}

		public void Serialize( ref uint val, string key )
		{
			val = _reader.ReadUInt32();
		}

		/// <summary>
		/// As with the other arrays, an existing array of matching length is reused, so its old
		/// values are overwritten rather than kept.
		/// </summary>
		public void Serialize( ref uint[] array, string key )
		{
			int length = ReadLength();

			if (array == null || array.Length != length)
			{
				array = new uint[ length ];
			}

			for( int i = 0; i < length; ++i )
			{
				array[ i ] = _reader.ReadUInt32();
			}
		}

		public void Serialize( ref List<uint> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<uint>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				list.Add( _reader.ReadUInt32() );
			}
		}

		public void Serialize( ref Dictionary<string, uint> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, uint>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				string k = _reader.ReadString();
				var v = _reader.ReadUInt32();
				map.Add( k,v  );
			}
		}

		public void Serialize( ref int val, string key )
		{
			val = _reader.ReadInt32();
		}

		public void Serialize( ref int[] array, string key )
		{
			int length = ReadLength();

			if (array == null || array.Length != length)
			{
				array = new int[ length ];
			}

			for( int i = 0; i < length; ++i )
			{
				array[ i ] = _reader.ReadInt32();
			}
		}

		public void Serialize( ref List<int> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<int>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				list.Add( _reader.ReadInt32() );
			}
		}

		public void Serialize( ref Dictionary<string, int> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, int>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				string k = _reader.ReadString();
				var v = _reader.ReadInt32();
				map.Add( k,v  );
			}
		}

		public void Serialize( ref long val, string key )
		{
			val = _reader.ReadInt64();
		}

		public void Serialize( ref long[] array, string key )
		{
			int length = ReadLength();

			if (array == null || array.Length != length)
			{
				array = new long[ length ];
			}

			for( int i = 0; i < length; ++i )
			{
				array[ i ] = _reader.ReadInt64();
			}
		}

		public void Serialize( ref List<long> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<long>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				list.Add( _reader.ReadInt64() );
			}
		}

		public void Serialize( ref Dictionary<string, long> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, long>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				string k = _reader.ReadString();
				var v = _reader.ReadInt64();
				map.Add( k,v  );
			}
		}

		public void Serialize( ref float val, string key )
		{
			val = _reader.ReadSingle();
		}

		public void Serialize( ref float[] array, string key )
		{
			int length = ReadLength();

			if (array == null || array.Length != length)
			{
				array = new float[ length ];
			}

			for( int i = 0; i < length; ++i )
			{
				array[ i ] = _reader.ReadSingle();
			}
		}

		public void Serialize( ref List<float> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<float>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				list.Add( _reader.ReadSingle() );
			}
		}

		public void Serialize( ref Dictionary<string, float> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, float>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				string k = _reader.ReadString();
				var v = _reader.ReadSingle();
				map.Add( k,v  );
			}
		}

		public void Serialize( ref double val, string key )
		{
			val = _reader.ReadDouble();
		}

		public void Serialize( ref double[] array, string key )
		{
			int length = ReadLength();

			if (array == null || array.Length != length)
			{
				array = new double[ length ];
			}

			for( int i = 0; i < length; ++i )
			{
				array[ i ] = _reader.ReadDouble();
			}
		}

		public void Serialize( ref List<double> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<double>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				list.Add( _reader.ReadDouble() );
			}
		}

		public void Serialize( ref Dictionary<string, double> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, double>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				string k = _reader.ReadString();
				var v = _reader.ReadDouble();
				map.Add( k,v  );
			}
		}

		/// <summary>
		/// The decoded string comes straight from the reader and replaces whatever val held.
		/// </summary>
		public void Serialize( ref string val, string key )
		{
			val = _reader.ReadString();
		}

		public void Serialize( ref string[] array, string key )
		{
			int length = ReadLength();

			if (array == null || array.Length != length)
			{
				array = new string[ length ];
			}

			for( int i = 0; i < length; ++i )
			{
                array[i] = _reader.ReadString();
            }
		}

		public void Serialize( ref List<string> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<string>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				list.Add( _reader.ReadString() );
			}
		}

		public void Serialize( ref Dictionary<string, string> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, string>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				var k = _reader.ReadString();
				var v = _reader.ReadString();
				map.Add( k,v  );
			}
		}

		/// <summary>
		/// Components are stored as two floats in x, y order with no count or tag.
		/// </summary>
		public void Serialize( ref Vector2 val, string key )
		{
			float x,y;
			x = _reader.ReadSingle();
			y = _reader.ReadSingle();
			val = new Vector2( x,y );
		}

		public void Serialize( ref Vector2[] array, string key )
		{
			int count = ReadLength();

			if (array == null || array.Length != count)
			{
				array = new Vector2[ count ];
			}

			for (int i = 0; i < count; ++i )
			{
				// Array indexing yields the struct element itself, so setting x and y writes
				// straight into the array without rebuilding each Vector2.
				array[i].x = _reader.ReadSingle();
				array[i].y = _reader.ReadSingle();
			}
		}

		public void Serialize( ref List<Vector2> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<Vector2>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				// Each element is built locally and then added, because a struct read from a List
				// index is a copy and could not be changed in place.
				var v = new Vector2();
				v.x = _reader.ReadSingle();
				v.y = _reader.ReadSingle();
				list.Add(v);
			}
		}

		public void Serialize( ref Dictionary<string, Vector2> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, Vector2>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				var k = _reader.ReadString();
				// The zero value is only a starting point; the single-value overload below
				// overwrites both components with the next two floats.
				var v = Vector2.zero;
				Serialize( ref v, k );
				map.Add( k,v  );
			}
		}

		/// <summary>
		/// Components are stored as three floats in x, y, z order.
		/// </summary>
		public void Serialize( ref Vector3 val, string key )
		{
			float x,y,z;
			x = _reader.ReadSingle();
			y = _reader.ReadSingle();
			z = _reader.ReadSingle();
			val = new Vector3( x,y,z );
		}

		public void Serialize( ref Vector3[] array, string key )
		{
			int count = ReadLength();

			if (array == null || array.Length != count)
			{
				array = new Vector3[ count ];
			}

			for (int i = 0; i < count; ++i )
			{
				// As with Vector2 arrays, the elements are set in place through the array index.
				array[i].x = _reader.ReadSingle();
				array[i].y = _reader.ReadSingle();
				array[i].z = _reader.ReadSingle();
			}
		}

		public void Serialize( ref List<Vector3> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<Vector3>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				var v = new Vector3();
				v.x = _reader.ReadSingle();
				v.y = _reader.ReadSingle();
				v.z = _reader.ReadSingle();
				list.Add(v);
			}
		}

		public void Serialize( ref Dictionary<string, Vector3> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, Vector3>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				var k = _reader.ReadString();
				var v = Vector3.zero;
				Serialize( ref v, k );
				map.Add( k,v  );
			}
		}

		/// <summary>
		/// Components are read in x, y, z, w order, so w comes last in the stream and must be
		/// written last.
		/// </summary>
		public void Serialize( ref Quaternion val, string key )
		{
            float x, y, z, w;
            x = _reader.ReadSingle();
            y = _reader.ReadSingle();
            z = _reader.ReadSingle();
            w = _reader.ReadSingle();
            val = new Quaternion( x, y, z, w );
		}

		public void Serialize( ref Quaternion[] array, string key )
		{
			int count = ReadLength();

			if (array == null || array.Length != count)
			{
				array = new Quaternion[ count ];
			}

			for (int i = 0; i < count; ++i )
			{
				// Elements are set in place; a reused array's old quaternions are overwritten
				// component by component.
				array[i].x = _reader.ReadSingle();
				array[i].y = _reader.ReadSingle();
				array[i].z = _reader.ReadSingle();
				array[i].w = _reader.ReadSingle();
			}
		}

		public void Serialize( ref List<Quaternion> list, string key )
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<Quaternion>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				var v = new Quaternion();
				v.x = _reader.ReadSingle();
				v.y = _reader.ReadSingle();
				v.z = _reader.ReadSingle();
				v.w = _reader.ReadSingle();
				list.Add(v);
			}
		}

		public void Serialize( ref Dictionary<string, Quaternion> map, string key )
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, Quaternion>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				var k = _reader.ReadString();
				// The identity value is overwritten entirely by the four floats read next.
				var v = Quaternion.identity;
				Serialize( ref v, k );
				map.Add( k,v  );
			}
		}

		/// <summary>
		/// Lets nested objects decode through the same reader; parentDataVersion is passed on
		/// unchanged and not compared with _currentVersion here.
		/// </summary>
		public void SerializeObject<T>( ref T val, string key, byte parentDataVersion=0 )
			where T: ISerializable
		{
			val.Serialize( this, parentDataVersion);
		}

		/// <summary>
		/// Every slot gets a new T even when the array itself is reused, so the old element objects
		/// are discarded rather than read into.
		/// </summary>
		public void SerializeObjects<T>( ref T[] array, string key, byte parentDataVersion = 0 ) where T : ISerializable,new()
		{
			int length = ReadLength();

			if (array == null || array.Length != length)
			{
				array = new T[length];
			}

			for( int i = 0; i < length; ++i )
			{
                array[ i ] = new T();
                // The same parentDataVersion is given to every element, not a version read per
                // element.
                array[ i ].Serialize(this, parentDataVersion);
			}
		}

		/// <summary>
		/// The list is cleared first, so elements present before the call are dropped, not updated.
		/// </summary>
		public void SerializeObjects<T>( ref List<T> list, string key, byte parentDataVersion = 0 ) where T : ISerializable,new()
		{
			int length = ReadLength();

			if (list == null)
			{
                list = new List<T>( length );
			}
			else
			{
				list.Clear();
				if( list.Capacity < length )
				{
					list.Capacity = length;
				}
			}

			for( int i = 0; i < length; ++i )
			{
				var v = new T();
				v.Serialize( this, parentDataVersion);
				list.Add(v);
			}
		}

		/// <summary>
		/// Each entry is a string key followed by the object's own fields; a repeated key makes Add
		/// throw part way through.
		/// </summary>
		public void SerializeObjects<T>( ref Dictionary<string, T> map, string key, byte parentDataVersion = 0 ) where T : ISerializable,new()
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, T>();
			}
			else
			{
				map.Clear();
			}

			for( int i = 0; i < length; ++i )
			{
				string k = _reader.ReadString();
				var v = new T();
				v.Serialize( this, parentDataVersion);
				map.Add( k,v  );
			}
		}

        /// <summary>
        /// No count is read here, so the writer and reader must agree on the span's size
        /// beforehand.
        /// </summary>
        public void Serialize(ref Span<byte> val, string key)
        {
            _reader.Read(val);
        }

        /// <summary>
        /// Like the byte span overload, this reads no length prefix and relies on the caller's
        /// span.
        /// </summary>
        public void Serialize(ref Span<char> val, string key)
        {
            _reader.Read(val);
        }

		/// <summary>
		/// ScriptableObject types are created through ScriptableObject.CreateInstance, as Unity
		/// requires, rather than through the new() constraint.
		/// </summary>
		public void SerializeScriptableObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
		{
			int length = ReadLength();
			
			if (array == null || array.Length != length)
			{
				array = new T[length];
			}

			for (int i = 0; i < length; ++i)
			{
				var dt = ScriptableObject.CreateInstance<T>();
				// The instance is stored before it is read, so if its Serialize throws the array
				// already holds a partly filled object.
				array[i] = dt;
				dt.Serialize(this, parentDataVersion);
			}
		}

		/// <summary>
		/// As with plain objects, an existing list is cleared and refilled with newly created
		/// instances.
		/// </summary>
		public void SerializeScriptableObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
		{
			int length = ReadLength();

			if (list == null)
			{
				list = new List<T>(length);
			}
			else
			{
				list.Clear();
				if (list.Capacity < length)
				{
					list.Capacity = length;
				}
			}

			for (int i = 0; i < length; ++i)
			{
				var v = ScriptableObject.CreateInstance<T>();
				v.Serialize(this, parentDataVersion);
				list.Add(v);
			}
		}

		/// <summary>
		/// Each value is a newly created ScriptableObject read after its string key, and a repeated
		/// key makes Add throw.
		/// </summary>
		public void SerializeScriptableObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new()
		{
			int length = ReadLength();

			if (map == null)
			{
				map = new Dictionary<string, T>();
			}
			else
			{
				map.Clear();
			}

			for (int i = 0; i < length; ++i)
			{
				string k = _reader.ReadString();
				var v = ScriptableObject.CreateInstance<T>();
				v.Serialize(this, parentDataVersion);
				map.Add(k, v);
			}
		}
	}
}
