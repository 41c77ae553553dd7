/*
 * Reads and writes object graphs in a binary format that carries its own type table. The layout is
 * a version number, a string table, the type records, and then the object data. Strings are stored
 * as indices into the string table. On reading, ReadTypes rebuilds each DtdType and BindType
 * attaches reader, writer and skipper delegates to it. Types that can be found at runtime read
 * their data; the others skip it. Objects registered while a value is written or read are handled
 * afterwards from the binder's reference stacks.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Object = System.Object;

namespace Drasario.Common
{
public class DtdSerializer
{
	/// <summary>
	/// Setting the binder also points it back at this serializer, which the binder's delegates
	/// depend on.
	/// </summary>
	public DtdBinder Binder { get { return _binder; } set { _binder = value; _binder.Serializer = this; } }
	public int Version { get { return _version; } set { _version = value; } }

	public static readonly int CurrentVersion = 5;
	public static bool VerboseSkips = true;

	public DtdSerializer()
	{
		_typesCache = new DtdTypeCache();
		Binder = new DtdCSharpBinder();
		_strings = new List<String>();
		_stringsToIndex = new Dictionary<string, int>();
	}

	/// <summary>
	/// The object is written to a scratch buffer first: GetDtdType registers types and WriteString
	/// collects strings while it runs. WriteTypes then adds more strings. Only after both have run
	/// is the string table complete, so it can be written ahead of the type records and the object
	/// data.
	/// </summary>
	public void Serialize(DtdBinaryWriter writer, object data)
	{
		_typesCache.ClearCache(data);

		using (var headerWriter = new DtdBinaryWriter())
			using (var typesWriter = new DtdBinaryWriter())
			{
				WriteObject(typesWriter, data);
				WriteTypes(headerWriter);

				writer.Write(_version);
				WriteStrings(writer);
				writer.Write(headerWriter.ToArray());
				writer.Write(typesWriter.ToArray());
			}
	}

	public byte[] Serialize<T>(T instance) where T : class
	{
		using (var sertream = new DtdBinaryWriter())
		{
			Serialize(sertream, instance);
			return sertream.ToArray();
		}
	}

	public void SerializeNameSpace(DtdBinaryWriter writer, string nameSpace)
	{
		var typesArray = typeof (DtdSerializer).Assembly.GetTypes();
		for (var i = 0; i != typesArray.Length; i++)
		{
			var type = typesArray[i];
			var tNameSpace = type.Namespace;
			if (string.IsNullOrEmpty(tNameSpace) == false && tNameSpace.StartsWith(nameSpace))
				GetDtdType(type);
		}

		// Registers the matching types from this assembly and then writes a null object (index
		// -1). The output therefore carries only the type table.
		Serialize(writer, null);
	}

	public virtual void Deserialize(DtdBinaryReader reader, ref object instance)
	{
		ReadHeader(reader);
		ReadObject(reader, ref instance);

		// Objects collected by the C# binder during the read get OnAfterDeserialize with the
		// binder's version after the whole graph is loaded, and the list is then cleared for the
		// next call.
		var binder = Binder as DtdCSharpBinder;
		if (binder != null)
		{
			var versionables = binder.Versionables;
			foreach (var versionable in versionables)
				versionable.OnAfterDeserialize(binder.Version);
			versionables.Clear();
		}
	}

	public void Deserialize<Type>(DtdBinaryReader reader, ref Type instance) where Type : class
	{
		object obj = instance;
		Deserialize(reader, ref obj);
		instance = obj as Type;
	}

	public Type Deserialize<Type>(DtdBinaryReader reader) where Type : class
	{
		object obj = null;
		Deserialize(reader, ref obj);
		return obj as Type;
	}

	public void Deserialize(byte[] content, ref object instance)
	{
		using (var tempMemory = new MemoryStream(content))
			using (var tempStreamer = new DtdBinaryReader(tempMemory))
				Deserialize(tempStreamer, ref instance);
	}
	public void Deserialize<Type>(byte[] content, ref Type instance) where Type : class
	{
		using (var tempMemory = new MemoryStream(content))
			using (var tempStreamer = new DtdBinaryReader(tempMemory))
				Deserialize<Type>(tempStreamer, ref instance);
	}

	public object Deserialize(byte[] content)
	{
		using (var tempMemory = new MemoryStream(content))
			using (var tempStreamer = new DtdBinaryReader(tempMemory))
			{
				object instance = null;
				Deserialize(tempStreamer, ref instance);
				return instance;
			}
	}
	public Type Deserialize<Type>(byte[] content) where Type : class
	{
		using (var tempMemory = new MemoryStream(content))
			using (var tempStreamer = new DtdBinaryReader(tempMemory))
			{
				Type instance = null;
				Deserialize(tempStreamer, ref instance);
				return instance;
			}
	}

	/// <summary>
	/// Loads only the type table and skips over the object data; the code generator relies on this.
	/// </summary>
	public void DeserializeClasses(DtdBinaryReader reader)
	{
		ReadHeader(reader);
		SkipObject(reader);
	}

	#region Read/Write

		#region Write

	void WriteObject(DtdBinaryWriter writer, object data)
	{
		if (data != null)
		{
			// The type index written before the data is what ReadObject uses to pick the type
			// again; -1 stands for null.
			var type = GetDtdType(Binder.GetInstanceType(data));
			writer.Write(type._index);
			type._writerReference(writer, type, data);
		}
		else
		{
			const int c = -1;
			writer.Write(c);
		}

		WriteReferences(writer);
	}

	void WriteReferences(DtdBinaryWriter writer)
	{
		// Objects registered while writing are taken off the stack until it is empty, so any
		// entries they push are written in the same loop.
		var stack = Binder.WriteReferenceStack;
		while (stack.Count != 0)
		{
			var write = stack.Pop();
			var writeData = write.type;
			writeData._writer(writer, writeData, write.data);
		}
	}

		#endregion

		#region Read

	void ReadObject(DtdBinaryReader reader, ref object instance)
	{
		var index = reader.ReadInt32();
		// The data of a type that has no runtime binding is still consumed through its skipper, so
		// the stream stays in step, and the result is null.
		if (index < 0)
			instance = null;
		else
		{
			var type = _typesCache._types[index];
			if (type._bindData != null)
				type._readerReference(reader, type, ref instance);
			else
			{
				type._skiperReference(reader, type);
				instance = null;
			}
		}
		ReadReferences(reader);
	}

	void ReadReferences(DtdBinaryReader reader)
	{
		var stack = Binder.ReadReferenceStack;
		while (stack.Count != 0)
		{
			var read = stack.Pop();
			read.reader(reader, read.type, ref read.data);
		}
	}

	void SkipObject(DtdBinaryReader reader)
	{
		var index = reader.ReadInt32();
		if (index >= 0)
		{
			var type = _typesCache._types[index];
			type._skiperReference(reader, type);
		}

		ReadReferences(reader);
	}

		#endregion

	void WriteStrings(DtdBinaryWriter writer)
	{
		writer.Write(_strings.Count);
		for (var i = 0; i != _strings.Count; i++)
			writer.Write(_strings[i]);

		_strings.Clear();
		_stringsToIndex.Clear();
	}

	void ReadStrings(DtdBinaryReader reader)
	{
		_strings.Clear();
		_stringsToIndex.Clear();
		var cnt = reader.ReadInt32();
		for (var i = 0; i < cnt; i++)
			_strings.Add(reader.ReadString());
	}

	public void WriteString(DtdBinaryWriter writer, string value)
	{
		var index = 0;
		// Each distinct string is stored once. Writing "A", "B", "A" stores the indices 0, 1, 0
		// and leaves a table holding only A and B.
		if (_stringsToIndex.TryGetValue(value, out index) == false)
		{
			index = _strings.Count;
			_strings.Add(value);
			_stringsToIndex.Add(value, index);
		}
		writer.Write(index);
	}

	public string ReadString(DtdBinaryReader reader)
	{
		var index = reader.ReadInt32();
		return _strings[index];
	}

	void WriteTypes(DtdBinaryWriter writer)
	{
		writer.Write(_typesCache._types.Count);
		for (var i = 0; i != _typesCache._types.Count; i++)
		{
			var type = _typesCache._types[i];
			writer.Write((int)type._flags);
			WriteString(writer, type._bindName);
			WriteString(writer, type._name);
			WriteString(writer, type._nameSpace);
			WriteString(writer, type._assembly);

			var encType = type._enclosingType;
			var encTypeIndex = encType != null ? encType._index : -1;
			writer.Write(encTypeIndex);

			var parent = type._parentType;
			var parentIndex = parent != null ? parent._index : -1;
			writer.Write(parentIndex);

			var genericDef = type._genericDefinition;
			var genericIndex = genericDef != null ? genericDef._index : -1;
			writer.Write(genericIndex);

			writer.Write(type._interfaces.Count);
			for (var interfaceIndex = 0; interfaceIndex != type._interfaces.Count; interfaceIndex++)
				writer.Write(type._interfaces[interfaceIndex]._index);

			writer.Write(type._attributes);

			writer.Write(type._subTypes.Count);
			for (var subTypeIndex = 0; subTypeIndex != type._subTypes.Count; subTypeIndex++)
				writer.Write(type._subTypes[subTypeIndex]._index);

			writer.Write(type._fields.Count);
			for (var fieldIndex = 0; fieldIndex != type._fields.Count; fieldIndex++)
			{
				var field = type._fields[fieldIndex];
				WriteString(writer, field._name);
				writer.Write(field._type._index);
				writer.Write(field._defaultValue);
				writer.Write(field._attributes);
			}

			writer.Write(type._instances.Count);
			// Only the instance count is stored; the per-type lookup from instances to indices is
			// cleared.
			type._instancesToIndex.Clear();

			Binder.CheckComposeTypeName(type);
		}
	}

	private void ReadHeader(DtdBinaryReader reader)
	{
		// Reads in the same order Serialize writes. The stored version replaces the current one,
		// and later binding choices depend on it.
		_version = reader.ReadInt32();
		ReadStrings(reader);
		ReadTypes(reader);
	}

	void ReadTypes(DtdBinaryReader reader)
	{
		var length = reader.ReadInt32();
		_typesCache.ClearCache(null);
		var types = _typesCache._types;

		// All types are allocated before any record is read, so indices that point ahead to a
		// later type (parent, enclosing type, interface, sub type, field type) resolve.
		for (var i = 0; i < length; i++)
		{
			var type = new DtdType();
			type._index = i;
			types.Add(type);
		}

		DtdType byteType = null;
		DtdType vec4Type = null;
		for (int typeIndex = 0; typeIndex < length; typeIndex++)
		{
			var type = types[typeIndex];
			type._flags = (DtdTypeFlags) reader.ReadInt32();
			type._bindName = ReadString(reader);
			type._name = ReadString(reader);
			type._nameSpace = ReadString(reader);
			type._assembly = ReadString(reader);

			if (Version < 4)
			{
				if (type.Name == "Byte")
					byteType = type;

				if (type.Name == "Vector4")
					vec4Type = type;
			}
			var encTypeIndex = reader.ReadInt32();
			type._enclosingType = encTypeIndex < 0 ? null : types[encTypeIndex];

			var parentIndex = reader.ReadInt32();
			type._parentType = parentIndex < 0 ? null : types[parentIndex];

			var genericIndex = reader.ReadInt32();
			type._genericDefinition = genericIndex < 0 ? null : types[genericIndex];

			var interfaceCnt = reader.ReadInt32();
			for (int interfaceIndex = 0; interfaceIndex < interfaceCnt; interfaceIndex++)
				type._interfaces.Add(types[reader.ReadInt32()]);

			type._attributes = reader.ReadInt32();

			var subTypesCount = reader.ReadInt32();
			for (int subTypeIndex = 0; subTypeIndex < subTypesCount; subTypeIndex++)
				type._subTypes.Add(types[reader.ReadInt32()]);

			var fieldsCnt = reader.ReadInt32();
			for (int fieldIndex = 0; fieldIndex < fieldsCnt; fieldIndex++)
			{
				var field = new DtdField();
				field._name = ReadString(reader);
				field._type = types[reader.ReadInt32()];
				field._defaultValue = reader.ReadInt32();
				field._attributes = reader.ReadInt32();

				type._fields.Add(field);
			}

			var instancesCnt = reader.ReadInt32();
			DtdTools.Resize(type._instances, instancesCnt);
		}

		// Streams older than version 4 store lists of bytes and Vector4 values under a single
		// combined bind name. This rewrites them as the generic List with the element type taken
		// from the Byte or Vector4 record.
		if (Version < 4)
		{
			// patch for convert to type List<T>
			for (int typeIndex = 0; typeIndex < types.Count; typeIndex++)
			{
				var type = types[typeIndex];
				if (type._bindName == "List<byte>")
				{
					type._name = "List";
					type._bindName = "List";
					type._subTypes = new List<DtdType>();
					type._subTypes.Add(byteType);
				}

				if (type._bindName == "List<Vector4>")
				{
					type._name = "List";
					type._bindName = "List";
					type._subTypes = new List<DtdType>();
					type._subTypes.Add(vec4Type);
				}
			}
		}
		
		for (int typeIndex = 0; typeIndex < types.Count; typeIndex++)
			BindType(types[typeIndex]);
		
		// After binding, every bound runtime type maps back to its record.
		for (var i = 0; i < types.Count; i++)
		{
			var type = types[i];
			if (type.BindData != null)
				_typesCache._bindTypesToDtdTypes.Add(type.BindData, type);
		}

		Binder.BindingIsFinish();
	}

	/// <summary>
	/// The old layout skips fields base first: for B derived from A, the fields of A are skipped
	/// before those of B.
	/// </summary>
	private static void OldSkipClassParent(DtdBinaryReader stream, DtdType type)
	{
		if (type._parentType != null)
			OldSkipClassParent(stream, type._parentType);

		SkipClass(stream, type);
	}

	private static void SkipClass(DtdBinaryReader stream, DtdType type)
	{
		var cnt = type._fields.Count;
		for (var i = 0; i < cnt; ++i)
		{
			var read = type._fields[i];
			var readData = read._type;
			readData._skiperReference(stream, readData);
		}
	}

	private static void OldSkipClassParent(DtdBinaryReader stream, DtdType type, ref object data)
	{
		OldSkipClassParent(stream, type);
	}

	private static void SkipClassParent(DtdBinaryReader stream, DtdType type, ref object data)
	{
		SkipClassParent(stream, type);
	}

	/// <summary>
	/// The current layout skips the derived type's fields first and then walks up the parents: for
	/// B derived from A, B's fields come before A's.
	/// </summary>
	private static void SkipClassParent(DtdBinaryReader stream, DtdType type)
	{
		do
		{
			var cnt = type._fields.Count;
			for (var i = 0; i < cnt; ++i)
			{
				var read = type._fields[i];
				var readData = read._type;
				readData._skiperReference(stream, readData);
			}

			type = type._parentType;
		} while (type != null);
	}

	private static void SkipClass(DtdBinaryReader stream, DtdType type, ref Object data)
	{
		SkipClass(stream, type);
	}

	#endregion

	public DtdType GetDtdType(Object bindType)
	{
		return _typesCache.GetDtdType(bindType, Binder);
	}

	void BindTypeSkiper(DtdBinaryReader stream, DtdType dataType, ref Object data)
	{
		dataType._skiper(stream, dataType);
	}

	public static bool IsSystem(DtdType type)
	{
		return type.Assembly.StartsWith("mscorlib") || type.NameSpace.StartsWith("System");
	}

	void BindType(DtdType type)
	{
		// A type that already has bind data is treated as bound, which also stops the recursion
		// through sub types and field types. Sub types are bound first, so generic arguments are
		// ready.
		if (type._bindData != null)
			return;

		for (var i = 0; i < type._subTypes.Count; i++)
			BindType(type._subTypes[i]);

		var newTypeSourceByName = Binder.FindDtdTypeByName(type._bindName);

		type._bindData = Binder.GetBindTypeByFullName(type);
		if (type._bindData != null)
			type._instanceCreator = Binder.GetInstanceCreator(type);

		if (type._bindData != null && type.IsValueType && type.Name != DtdBinder.EnumerationName)
		{
			type._defaultValue = type._instanceCreator(type);
		}

		// When the binder already knows a type by this bind name, its delegates are reused.
		// Without runtime bind data the reader only skips.
		if (newTypeSourceByName != null)
		{
			type._skiper =  newTypeSourceByName._skiper;
			if (type._bindData != null)
				type._reader = newTypeSourceByName._reader;
			else
				type._reader = BindTypeSkiper;

			type._writer = newTypeSourceByName._writer;
		}
		else
		{
			// For other types, the skipper and the fallback reader follow the field layout of the
			// stream's version whenever the type has a parent.
			bool parentIsSerializible = type._parentType != null;
			if (parentIsSerializible)
			{
				if (Version < 2)
					type._skiper = OldSkipClassParent;
				else
					type._skiper = SkipClassParent;
			}
			else
				type._skiper = SkipClass;

			if (type._bindData != null)
			{
				type._reader = Binder.GetClassReader(type, parentIsSerializible);
				type._writer = Binder.GetClassWriter(type, parentIsSerializible);
			}
			else
			{
				if (parentIsSerializible)
				{
					if (Version < 2)
						type._reader = OldSkipClassParent;
					else
						type._reader = SkipClassParent;
				}
				else
					type._reader = SkipClass;
			}

			var cnt = type._fields.Count;
			for (var i = 0; i < cnt; ++i)
			{
				var field = type._fields[i];
				if (type._bindData != null)
				{
					BindType(field._type);
					if (field._type._bindData != null)
						BindFieldByNameAndType(type, field);
				}

				// A field is only read when it matched a runtime field and the binder accepts it
				// as serializable; otherwise its data is skipped. The writer is always assigned.
				if ((field._bindData != null) && (Binder.IsSerializable(field, true)))
					field._reader = Binder.GetFieldReader();
				else
					field._reader = Binder.GetFieldSkiper();

				field._writer = Binder.GetFieldWriter();
			}
		}

		// Referencable types get reference-aware delegates from the binder. For the others, the
		// reference delegates are the plain ones.
		if (type.IsReferencable)
		{
			type._skiperReference = Binder.GetReferenceSkiper(type);
			type._writerReference = Binder.GetReferenceWriter(type);
			if (type._bindData != null)
				type._readerReference = Binder.GetReferenceReader(type);
			else
				type._readerReference = SkipReference;
		}
		else
		{
			type._readerReference = type._reader;
			type._skiperReference = type._skiper;
			type._writerReference = type._writer;
		}
	}

	private static void SkipReference(DtdBinaryReader stream, DtdType type, ref object data)
	{
		type._skiperReference(stream, type);
	}

	/// <summary>
	/// Looks through the container type and then each ancestor for a runtime field with the same
	/// name and the same bound type, and takes the first match. If nothing matches, the field's
	/// bind data is left as it was.
	/// </summary>
	private void BindFieldByNameAndType(DtdType containerType, DtdField sourceField)
	{
		var containerData = containerType._bindData;
		do
		{
			var fields = Binder.GetFields(containerData, true);
			var cnt = fields.Count;
			for (var i = 0; i < cnt; i++)
			{
				var field = fields[i];
				object type;
				string name;
				int attributes;
				Binder.GetField(containerData, field, out type, out name, out attributes);

				if (sourceField._type._bindData == type && sourceField._name == name)
				{
					sourceField._bindData = field;
					return;
				}
			}

			containerData = Binder.GetParentType(containerData);
		} while (containerData != null);
	}

	DtdBinder _binder;

	Dictionary<string, int> _stringsToIndex;
	/// <summary>
	/// Starts at CurrentVersion for writing; ReadHeader overwrites it with the stream's version.
	/// </summary>
	int _version = CurrentVersion;

	internal DtdTypeCache _typesCache;

	List<string> _strings;
}
}
