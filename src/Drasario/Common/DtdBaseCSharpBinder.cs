using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Binding utilities for the base of the serialization source.
    /// </summary>
    public abstract class DtdBaseCSharpBinder : DtdBinder
    {
        /// <summary>
        /// Adds a primitive c# type to the serializer.
        /// </summary>
        /// <typeparam name="T">The type of the primitive (must be unmanaged).</typeparam>
        /// <param name="writer">The writer instance.</param>
        /// <param name="reader">The reader instance.</param>
        /// <param name="skiper">The skiper instance.</param>
        /// <param name="equals">The equals instance.</param>
        /// <returns>The added type.</returns>
        public DtdType AddPrimitiveType<T>(DtdWriteInstance writer, DtdReadInstance reader, DtdSkipInstance skiper, DtdEqualsInstance equals = null)
        {
            // Primitives are registered under their CLR short names, such as "Int32" for int and
            // "Single" for float. These names must stay stable for stored data to load.
            var dataType = AddType(typeof(T).Name, typeof(T), writer, reader, skiper, equals);
            dataType.IsPrimitive = true;
            dataType.IsValueType = true;
            return dataType;
        }

        /// <summary>
        /// Adds all primitive types.
        /// </summary>
        public void AddPrimitiveTypes()
        {
            // In each binding, the writer, reader and skipper must use the same width, because the
            // skipper advances past exactly what the writer emitted. For example, an int takes 4
            // bytes, a decimal 16 and a bool 1.
            AddPrimitiveType<bool>((stream, dataType, data) => { stream.Write((bool)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadBoolean(); }, (stream, dataType) => { stream.ReadBoolean(); });
            AddPrimitiveType<byte>((stream, dataType, data) => { stream.Write((byte)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadByte(); }, (stream, dataType) => { stream.ReadByte(); });
            // The width of char depends on the encoding that the underlying binary writer and
            // reader use, so it is not a fixed byte count.
            AddPrimitiveType<char>((stream, dataType, data) => { stream.Write((char)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadChar(); }, (stream, dataType) => { stream.ReadChar(); });
            AddPrimitiveType<decimal>((stream, dataType, data) => { stream.Write((decimal)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadDecimal(); }, (stream, dataType) => { stream.ReadDecimal(); });
            AddPrimitiveType<double>((stream, dataType, data) => { stream.Write((double)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadDouble(); }, (stream, dataType) => { stream.ReadDouble(); });
            AddPrimitiveType<float>((stream, dataType, data) => { stream.Write((float)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadSingle(); }, (stream, dataType) => { stream.ReadSingle(); });
            AddPrimitiveType<int>((stream, dataType, data) => { stream.Write((int)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadInt32(); }, (stream, dataType) => { stream.ReadInt32(); });
            AddPrimitiveType<long>((stream, dataType, data) => { stream.Write((long)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadInt64(); }, (stream, dataType) => { stream.ReadInt64(); });
            AddPrimitiveType<sbyte>((stream, dataType, data) => { stream.Write((sbyte)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadSByte(); }, (stream, dataType) => { stream.ReadSByte(); });
            AddPrimitiveType<short>((stream, dataType, data) => { stream.Write((short)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadInt16(); }, (stream, dataType) => { stream.ReadInt16(); });
            AddPrimitiveType<uint>((stream, dataType, data) => { stream.Write((uint)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadUInt32(); }, (stream, dataType) => { stream.ReadUInt32(); });
            AddPrimitiveType<ulong>((stream, dataType, data) => { stream.Write((ulong)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadUInt64(); }, (stream, dataType) => { stream.ReadUInt64(); });
            AddPrimitiveType<ushort>((stream, dataType, data) => { stream.Write((ushort)data); }, (DtdBinaryReader stream, DtdType dataType, ref object data) => { data = stream.ReadUInt16(); }, (stream, dataType) => { stream.ReadUInt16(); });
        }

        /// <summary>
        /// Write's a string using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="data">The data to write.</param>
        private void WriteString(DtdBinaryWriter stream, DtdType dataType, object data)
        {
            //Write whether or not the string is null.
            stream.Write(data == null);

            //If the string is not null, write it.
            if (data != null)
            {
                Serializer.WriteString(stream, (string)data);   
            }
        }

        /// <summary>
        /// Read's a string using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="data">The data reference to read to.</param>
        private void ReadString(DtdBinaryReader stream, DtdType dataType, ref object data)
        {
            //Check to see if the string is null.
            bool isNull = stream.ReadBoolean();

            //If the string is not null, read it.
            if (!isNull)
            {
                //Set the string by reading the value.
                data = Serializer.ReadString(stream);
            }
            else
            {
                //Set the string to null.
                data = null;
            }
        }

        /// <summary>
        /// This must consume exactly the bytes that WriteString produced: the flag always, and the
        /// string body only when the flag is false.
        /// </summary>
        private void SkipString(DtdBinaryReader stream, DtdType dataType)
        {
            //Check to see if the string is null.
            bool isNull = stream.ReadBoolean();

            //If the string is not null, read it.
            if (!isNull) Serializer.ReadString(stream);
        }

        /// <summary>
        /// Adds the string type (special).
        /// </summary>
        public void AddStringType()
        {
            // Strings use a one-byte null flag followed by the serializer's own string encoding.
            // Writer, reader and skipper must all keep the flag first, or every later field in the
            // stream shifts.
            AddType<string>(DtdBinder.StringName, WriteString, ReadString, SkipString).IsString = true;
        }

        private Dictionary<object, string> _enumFormatCaches = new Dictionary<object, string>();

        /// <summary>
        /// Write's an enum using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="data">The data to write.</param>
        private void WriteEnum(DtdBinaryWriter stream, DtdType dataType, object data)
        {
            // Formatted names are cached per boxed enum value, so each distinct value runs
            // Enum.Format only once. Boxed enums compare by type and value, so equal values of
            // different enum types never share an entry. The cache is never cleared and is not
            // locked, so it grows with every distinct value written and should only be used from
            // one thread at a time.
            if (!_enumFormatCaches.TryGetValue(data, out var formated))
            {
                // The "F" format writes the member name, or a comma-separated list of names for
                // combined flags, rather than the number. Values are therefore stored by name, so
                // renaming a member breaks loading of older data while reordering or renumbering
                // members does not.
                formated = System.Enum.Format((System.Type)dataType._bindData, data, "F");
                _enumFormatCaches.Add(data, formated);
            }

            Serializer.WriteString(stream, formated);
        }

        /// <summary>
        /// Read's an enum using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="data">The data reference to read to.</param>
        private void ReadEnum(DtdBinaryReader stream, DtdType dataType, ref object data)
        {
            var enumStringValue = Serializer.ReadString(stream);

            // Enum.Parse is case-sensitive and also accepts the comma-separated flag lists
            // produced by the "F" format, so flag combinations round-trip.
            try
            {
                //Set the value in the data reference.
                data = System.Enum.Parse((System.Type)dataType._bindData, enumStringValue);
            }
            catch
            {
                // An unknown or renamed member name is not fatal. The error is logged and loading
                // continues with a fallback value, so one stale enum name does not abort the whole
                // read.
                DtdTools.LogError("The requested value '" + enumStringValue + "' was not found in the enumeration: " + dataType.Name + ", default enumeration value applied.");

                //Set the value in the data reference.
                data = System.Enum.GetValues((System.Type)dataType._bindData).GetValue(0);
            }
        }

        private void SkipEnum(DtdBinaryReader stream, DtdType dataType)
        {
            // An enum is stored as a plain string with no null flag, so skipping it is a single
            // string read.
            Serializer.ReadString(stream);
        }

        /// <summary>
        /// Adds the enumeration type (special).
        /// </summary>
        public void AddEnumType()
        {
            // One binding stands for every enum type. The concrete enum type arrives through
            // dataType._bindData, which the write and read methods cast to System.Type.
            var dataType = AddType(DtdBinder.EnumerationName, typeof(System.Enum), WriteEnum, ReadEnum, SkipEnum);
            dataType.IsValueType = true;
            dataType.IsEnum = true;
        }

        /// <summary>
        /// Write's a list using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        /// <param name="data">The data to write.</param>
        private static void WriteList(DtdBinaryWriter stream, DtdType type, object data)
        {
            //Cast the data to a list.
            var list = (IList)data;
            // Index 0 of _subTypes is the element type. Lists need that single generic argument to
            // be bound.
            var genericType = type._subTypes[0];

            //Get the list count.
            var count = list.Count;
            // The layout is a 32-bit count followed by each item in the item type's own format.
            // ReadList and SkipList read that count back before touching any items.
            stream.Write(count);

            //Go through the list items.
            for (var ii = 0; ii < count; ii++)
            {
                //Write the item in the list.
                genericType._writerReference(stream, genericType, list[ii]);
            }
        }

        /// <summary>
        /// Read's a list using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        /// <param name="data">The data reference to read to.</param>
        private static void ReadList(DtdBinaryReader stream, DtdType type, ref object data)
        {
            //Cast the data to a list.
            var list = (IList)data;
            // The caller must pass an existing list instance in data, because the list is filled
            // in place and never replaced.
            var genericType = type._subTypes[0];

            //Get the list count.
            var count = stream.ReadInt32();

            //Clear the list.
            list.Clear();

            //Resize the list to the read count.
            DtdTools.Resize<object>(list, count, genericType._defaultValue);

            //Go through the list items.
            for (var ii = 0; ii < count; ii++)
            {
                // Each slot is pre-filled with the element type's default value and passed by
                // reference. A reader can then either fill that value or replace it with a new
                // one, and the result is written back into the slot.
                var defaultData = list[ii];

                //Read the item in the stream.
                genericType._readerReference(stream, genericType, ref defaultData);

                list[ii] = defaultData;
            }
        }

        /// <summary>
        /// Skips a list in the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        private static void SkipList(DtdBinaryReader stream, DtdType type)
        {
            //Get the item type.
            var genericType = type._subTypes[0];

            //Get the list count.
            var count = stream.ReadInt32();

            //Go through the list items.
            for (var ii = 0; ii < count; ii++)
            {
                //Skip the item in the stream.
                genericType._skiperReference(stream, genericType);
            }
        }

        /// <summary>
        /// Serializes as a list object.
        /// </summary>
        public virtual void AddListType()
        {
            // The byte and Vector4 list bindings are registered before the open List<> binding.
            // That gives these two closed types their own packed layouts instead of per-item
            // dispatch.
            AddListByte();
            AddListVector4();

            var type = AddType(DtdBinder.ListName, typeof(List<>), WriteList, ReadList, SkipList);
            type.IsGeneric = true;
            type.IsGenericDefinition = true;
        }

        /// <summary>
        /// Write's a dictionary using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        /// <param name="data">The data to write.</param>
        private static void WriteDict(DtdBinaryWriter stream, DtdType type, object data)
        {
            //Cast the data to a dictionary.
            var dict = (IDictionary)data;
            // Index 0 is the key type and index 1 is the value type. The order must match in
            // writing, reading and skipping.
            var keyType = type._subTypes[0];
            var valueType = type._subTypes[1];

            //Write the dictionary size.
            stream.Write(dict.Count);

            //Go through the dictionary.
            foreach (DictionaryEntry kvp in dict)
            {
                //Write the key.
                keyType._writerReference(stream, keyType, kvp.Key);
                //Write the value.
                valueType._writerReference(stream, valueType, kvp.Value);
            }
        }

        /// <summary>
        /// Read's a dictionary using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        /// <param name="data">The data reference to read to.</param>
        private static void ReadDict(DtdBinaryReader stream, DtdType type, ref object data)
        {
            //Cast the data to a dictionary.
            var dict = (IDictionary)data;
            var keyType = type._subTypes[0];
            var valueType = type._subTypes[1];
            // The layout is a count followed by alternating key and value entries, with each key
            // immediately before its value.
            var count = stream.ReadInt32();

            //Clear the dictionary.
            dict.Clear();

            //Go through the dictionary.
            for (var ii = 0; ii < count; ii++)
            {
                //Create a key.
                var key = keyType._instanceCreator(keyType);
                // The value starts from the type's default value, while the key is created fresh
                // through _instanceCreator so that a key reader always has an instance to fill.
                var value = valueType._defaultValue;

                //Read the key.
                keyType._readerReference(stream, keyType, ref key);

                //Read the value.
                valueType._readerReference(stream, valueType, ref value);

                //Add the key value pair to the dictionary.
                if (key != null) dict.Add(key, value);
            }
        }

        /// <summary>
        /// Skips a dictionary in the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        private static void SkipDict(DtdBinaryReader stream, DtdType type)
        {
            //Get the key and value types.
            var keyType = type._subTypes[0];
            var valueType = type._subTypes[1];
            var count = stream.ReadInt32();

            //Go through the dictionary.
            for (var ii = 0; ii < count; ii++)
            {
                //Skip the key and value.
                keyType._skiperReference(stream, keyType);
                // Skipping must follow the same key-then-value order as WriteDict so that each
                // stream position stays aligned.
                valueType._skiperReference(stream, valueType);
            }
        }

        /// <summary>
        /// Serializes as a dictionary object.
        /// </summary>
        public void AddDictionaryType()
        {
            AddType(DtdBinder.DictionaryName, typeof(Dictionary<,>), WriteDict, ReadDict, SkipDict);
        }

        /// <summary>
        /// Write's a hash set using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        /// <param name="data">The data to write.</param>
        private static void WriteHashSet(DtdBinaryWriter stream, DtdType type, object data)
        {
            //Cast the data to a hash set.
            var hashSet = (IDtdHashSet)data;
            // Hash sets keep the same count-then-items layout as lists. Items are written in the
            // set's enumeration order, so the byte order of the output can vary even when the
            // contents are equal.
            var valueType = type.SubTypes[0];

            //Write the hash set size.
            stream.Write(hashSet.Count);

            //Go through the hash set.
            foreach (var item in hashSet)
            {
                //Write the item.
                valueType.WriterReference(stream, valueType, item);
            }
        }

        /// <summary>
        /// Read's a hash set using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        /// <param name="data">The data reference to read to.</param>
        private static void ReadHashSet(DtdBinaryReader stream, DtdType type, ref object data)
        {
            //Cast the data to a hash set.
            var hashSet = (IDtdHashSet)data;
            var valueType = type.SubTypes[0];
            var count = stream.ReadInt32();

            //Clear the hash set.
            hashSet.Clear();

            //Go through the hash set.
            for (var ii = 0; ii < count; ii++)
            {
                // A new default value is taken for each item, so reference-type readers do not
                // share a single instance across entries.
                var value = valueType.DefaultValue;

                //Read the item.
                valueType.ReaderReference(stream, valueType, ref value);

                //Add the item to the hash set.
                hashSet.Add(value);
            }
        }

        /// <summary>
        /// Skips a hash set in the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        private static void SkipHashSet(DtdBinaryReader stream, DtdType type)
        {
            //Get the item type.
            var valueType = type.SubTypes[0];
            var count = stream.ReadInt32();

            //Go through the hash set.
            for (var ii = 0; ii < count; ii++)
            {
                //Skip the item.
                valueType.SkiperReference(stream, valueType);
            }
        }

        /// <summary>
        /// Serializes as a hash set object.
        /// </summary>
        public void AddHashSetType()
        {
            // The bind name is a literal string rather than a constant on DtdBinder, so it must
            // match whatever name is stored in existing data.
            AddType("DtdHashSet", typeof(DtdHashSet<>), WriteHashSet, ReadHashSet, SkipHashSet);
        }

        /// <summary>
        /// Write's a <see cref="System.DateTime"/> using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        /// <param name="data">The data to write.</param>
        private static void WriteDate(DtdBinaryWriter stream, DtdType type, object data)
        {
            //Cast the data to a date.
            var date = (System.DateTime)data;
            // DateTime.ToBinary packs the ticks and the Kind into a single 64-bit value.
            // FromBinary restores the Kind, and Local times are converted through the current time
            // zone.
            stream.Write(date.ToBinary());
        }

        /// <summary>
        /// Read's a <see cref="System.DateTime"/> using the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        /// <param name="data">The data reference to read to.</param>
        private static void ReadDate(DtdBinaryReader stream, DtdType type, ref object data)
        {
            //Set the date data.
            data = System.DateTime.FromBinary(stream.ReadInt64());
        }

        /// <summary>
        /// Skips a <see cref="System.DateTime"/> in the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The data type.</param>
        private static void SkipDate(DtdBinaryReader stream, DtdType type)
        {
            // A date always takes exactly 8 bytes, so skipping one reads a single Int64.
            stream.ReadInt64();
        }

        /// <summary>
        /// Serializes as a <see cref="System.DateTime"/> object.
        /// </summary>
        public void AddDateTime()
        {
            var type = AddType(DtdBinder.DateTimeName, typeof(System.DateTime), WriteDate, ReadDate, SkipDate);
            type.IsValueType = true;
        }

        /// <summary>
        /// Add a custom bind type.
        /// </summary>
        /// <typeparam name="T">The type to add.</typeparam>
        /// <param name="writer">The writing instance.</param>
        /// <param name="reader">The reading instance.</param>
        /// <param name="skiper">The skiping instance.</param>
        /// <param name="equals">The equals instance.</param>
        /// <returns>The created dt data type.</returns>
        public DtdType AddType<T>(string bindName, DtdWriteInstance writer, DtdReadInstance reader, DtdSkipInstance skiper, DtdEqualsInstance equals = null)
        {
            return AddType(bindName, typeof(T), writer, reader, skiper, equals);
        }

        /// <summary>
        /// Add a custom bind type.
        /// </summary>
        /// <typeparam name="T">The type to add.</typeparam>
        /// <param name="writer">The writing instance.</param>
        /// <param name="reader">The reading instance.</param>
        /// <param name="skiper">The skiping instance.</param>
        /// <returns>The created dt data type.</returns>
        public DtdType AddType<T>(DtdWriteInstance writer, DtdReadInstance reader, DtdSkipInstance skiper)
        {
            // The bind name defaults to the short CLR type name. For example, List<int> would
            // register as "List`1", so generic types should pass an explicit bind name.
            return AddType(typeof(T).Name, typeof(T), writer, reader, skiper, null);
        }

        /// <summary>
        /// Serializes using the Vector2 object.
        /// </summary>
        public void AddVector2()
        {
            var type = AddType("Vector2", typeof(Vector2), (stream, type, data) =>
            {
                //Cast the data to a vector 2 data.
                var vector = (Vector2)data;

                //Write the two vector values.
                stream.Write(vector.x);
                stream.Write(vector.y);
            }, (DtdBinaryReader stream, DtdType type, ref object data) =>
            {
                //Create a vector 2 data value.
                Vector2 vector;

                //Read the two vector values.
                vector.x = stream.ReadSingle();
                vector.y = stream.ReadSingle();

                //Set the vector reference.
                data = vector;
            }, (stream, type) =>
            {
                //Skip two floats.
                stream.ReadSingle();
                stream.ReadSingle();
            });
            type.IsValueType = true;
        }

        /// <summary>
        /// Serializes using the Vector3 object.
        /// </summary>
        public void AddVector3()
        {
            var type = AddType("Vector3", typeof(Vector3), (stream, type, data) =>
            {
                //Cast the data to a vector 3 data.
                var vector = (Vector3)data;

                //Write the three vector values.
                stream.Write(vector.x);
                stream.Write(vector.y);
                stream.Write(vector.z);
            }, (DtdBinaryReader stream, DtdType type, ref object data) =>
            {
                //Create a vector 3 data value.
                Vector3 vector;

                //Read the three vector values.
                vector.x = stream.ReadSingle();
                vector.y = stream.ReadSingle();
                vector.z = stream.ReadSingle();

                //Set the vector reference.
                data = vector;
            }, (stream, type) =>
            {
                //Skip three floats.
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
            });
            type.IsValueType = true;
        }

        /// <summary>
        /// Adds a list of byte to the serializer.
        /// </summary>
        public void AddListByte()
        {
            AddType("List<byte>", typeof(List<byte>), (stream, type, data) => 
            {
                var list = (List<byte>)data;
                // The layout is a 32-bit count followed by one raw byte per element. For example,
                // a list of 3 bytes takes 4 + 3 = 7 bytes.
                stream.Write(list.Count);

                for (int ii = 0; ii < list.Count; ii++)
                {
                    stream.Write(list[ii]);
                }
            }, (DtdBinaryReader stream, DtdType type, ref object data) => 
            { 
                var list = (List<byte>)data; 

                var count = stream.ReadInt32();

                list.Clear();
                // A negative count read from the stream makes the Capacity assignment throw before
                // any elements are read.
                list.Capacity = count;

                for (int ii = 0; ii < count; ii++)
                {
                    list.Add(stream.ReadByte());
                }

                // The list is filled in place. Reassigning data only hands back the same instance.
                data = list;
            }, (stream, type) => 
            {
                var count = stream.ReadInt32();

                for (int ii = 0; ii < count; ii++)
                {
                    stream.ReadByte();
                }
            });
        }

        /// <summary>
        /// Adds a list of Vector4 to the serializer.
        /// </summary>
        public void AddListVector4()
        {
            AddType("List<Vector4>", typeof(List<Vector4>), (stream, type, data) =>
            {
                var list = (List<Vector4>)data;
                // The layout is a count followed by four floats per element. For example, a list
                // of 2 elements takes 4 + 2 × 16 = 36 bytes.
                stream.Write(list.Count);

                for (int ii = 0; ii < list.Count; ii++)
                {
                    var value = list[ii];
                    stream.Write(value.x);
                    stream.Write(value.y);
                    stream.Write(value.z);
                    stream.Write(value.w);
                }
            }, (DtdBinaryReader stream, DtdType type, ref object data) =>
            {
                var list = (List<Vector4>)data;

                var count = stream.ReadInt32();

                list.Clear();
                list.Capacity = count;

                for (int ii = 0; ii < count; ii++)
                {
                    Vector4 value;
                    value.x = stream.ReadSingle();
                    value.y = stream.ReadSingle();
                    value.z = stream.ReadSingle();
                    value.w = stream.ReadSingle();
                    list.Add(value);
                }

                data = list;
            }, (stream, type) =>
            {
                var count = stream.ReadInt32();

                for (int ii = 0; ii < count; ii++)
                {
                    stream.ReadSingle();
                    stream.ReadSingle();
                    stream.ReadSingle();
                    stream.ReadSingle();
                }
            });
        }

        /// <summary>
        /// Adds the Vector4 type to the serializer.
        /// </summary>
        public void AddVector4()
        {
            var type = AddType("Vector4", typeof(Vector4), (stream, type, data) =>
            {
                //Cast the data to a vector 4 data.
                var vector = (Vector4)data;

                //Write the four vector values.
                stream.Write(vector.x);
                stream.Write(vector.y);
                stream.Write(vector.z);
                stream.Write(vector.w);
            }, (DtdBinaryReader stream, DtdType type, ref object data) =>
            {
                //Create a vector 4 data value.
                Vector4 vector;

                //Read the four vector values.
                vector.x = stream.ReadSingle();
                vector.y = stream.ReadSingle();
                vector.z = stream.ReadSingle();
                vector.w = stream.ReadSingle();

                //Set the vector reference.
                data = vector;
            }, (stream, type) =>
            {
                //Skip four floats.
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
            });
            type.IsValueType = true;
        }

        /// <summary>
        /// Serializes using the Matrix4x4 object.
        /// </summary>
        public void AddMatrix4x4()
        {
            var type = AddType("Matrix4x4", typeof(Matrix4x4), (stream, type, data) =>
            {
                //Cast the data to a Matrix4x4 data.
                var value = (Matrix4x4)data;

                // The matrix is written column by column: m00, m10, m20, m30, then the next
                // column. Reading must keep the same order or rows and columns are swapped.
                stream.Write(value.m00);
                stream.Write(value.m10);
                stream.Write(value.m20);
                stream.Write(value.m30);
                stream.Write(value.m01);
                stream.Write(value.m11);
                stream.Write(value.m21);
                stream.Write(value.m31);
                stream.Write(value.m02);
                stream.Write(value.m12);
                stream.Write(value.m22);
                stream.Write(value.m32);
                stream.Write(value.m03);
                stream.Write(value.m13);
                stream.Write(value.m23);
                stream.Write(value.m33);
            }, (DtdBinaryReader stream, DtdType type, ref object data) =>
            {
                //Create a Matrix4x4 data value.
                Matrix4x4 value;

                // Every one of the 16 fields is assigned before the value is used, so the struct
                // can be left uninitialized on declaration.
                value.m00 = stream.ReadSingle();
                value.m10 = stream.ReadSingle();
                value.m20 = stream.ReadSingle();
                value.m30 = stream.ReadSingle();
                value.m01 = stream.ReadSingle();
                value.m11 = stream.ReadSingle();
                value.m21 = stream.ReadSingle();
                value.m31 = stream.ReadSingle();
                value.m02 = stream.ReadSingle();
                value.m12 = stream.ReadSingle();
                value.m22 = stream.ReadSingle();
                value.m32 = stream.ReadSingle();
                value.m03 = stream.ReadSingle();
                value.m13 = stream.ReadSingle();
                value.m23 = stream.ReadSingle();
                value.m33 = stream.ReadSingle();
                
                //Set the Matrix4x4 reference.
                data = value;
            }, (stream, type) =>
            {
                //Skip sixteen floats.
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
            });
            type.IsValueType = true;
        }

        /// <summary>
        /// Serializes using the AnimationCurve object.
        /// </summary>
        public void AddAnimationCurve()
        {
            AddType("AnimationCurve", typeof(AnimationCurve), (stream, type, data) =>
            {
                //Cast the data to a AnimationCurve data.
                var value = (AnimationCurve)data;

                // Post-wrap is written before pre-wrap, and the reader reads them back in that
                // same order.
                stream.Write((int)value.postWrapMode);
                stream.Write((int)value.preWrapMode);

                var keys = value.keys;
                var length = keys.Length;
                stream.Write(length);

                for (int ii = 0; ii < length; ii++)
                {
                    var key = keys[ii];
                    stream.Write(key.time);
                    stream.Write(key.value);
                    stream.Write(key.inTangent);
                    // Only time, value, inTangent and outTangent are stored for each key. Key
                    // weights and weighted mode are not written, so they come back with the
                    // default values from the four-argument Keyframe constructor.
                    stream.Write(key.outTangent);
                }
            }, (DtdBinaryReader stream, DtdType type, ref object data) =>
            {
                //Cast the data to a AnimationCurve data.
                var value = (AnimationCurve)data;

                value.postWrapMode = (WrapMode)stream.ReadInt32();
                value.preWrapMode = (WrapMode)stream.ReadInt32();

                var length = stream.ReadInt32();
                var keys = new Keyframe[length];

                for (int ii = 0; ii < length; ii++)
                {
                    // C# evaluates arguments left to right, so the four reads map in order to
                    // time, value, inTangent and outTangent.
                    keys[ii] = new Keyframe(stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle());
                }

                value.keys = keys;
            }, (stream, type) =>
            {
                //Skip the wrap modes and keys.
                stream.ReadInt32();
                stream.ReadInt32();

                var count = stream.ReadInt32();

                for (int ii = 0; ii < count; ii++)
                {
                    stream.ReadSingle();
                    stream.ReadSingle();
                    stream.ReadSingle();
                    stream.ReadSingle();
                }
            }, (data, other) => { return data.Equals(other); });
        }

        /// <summary>
        /// Adds the Bounds type to the serializer.
        /// </summary>
        public void AddBounds()
        {
            var type = AddType("Bounds", typeof(Bounds), (stream, type, data) =>
            {
                //Cast the data to a bounds data.
                var value = (Bounds)data;

                //Write the min and max values.
                stream.Write(value.min.x);
                // Bounds are stored as min and max corners, six floats in all, rather than as
                // center and extents.
                stream.Write(value.min.y);
                stream.Write(value.min.z);

                stream.Write(value.max.x);
                stream.Write(value.max.y);
                stream.Write(value.max.z);
            }, (DtdBinaryReader stream, DtdType type, ref object data) =>
            {
                //Read the min and max values.
                Vector3 min;
                min.x = stream.ReadSingle();
                min.y = stream.ReadSingle();
                min.z = stream.ReadSingle();

                Vector3 max;
                max.x = stream.ReadSingle();
                max.y = stream.ReadSingle();
                max.z = stream.ReadSingle();

                Bounds bounds = new Bounds();
                // SetMinMax turns the corners back into center and extents. For example, min
                // (0,0,0) and max (2,4,6) give center (1,2,3) and extents (1,2,3).
                bounds.SetMinMax(min, max);
                
                //Set the value reference.
                data = bounds;
            }, (stream, type) =>
            {
                //Skip six floats.
                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();

                stream.ReadSingle();
                stream.ReadSingle();
                stream.ReadSingle();
            });
            type.IsValueType = true;
        }
    }
}
