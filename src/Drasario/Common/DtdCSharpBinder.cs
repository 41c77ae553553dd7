/*
 * Maps CLR types and their fields onto the serializer's DtdType and DtdField model using
 * reflection. The constructor runs a fixed series of registration calls. Field lists are computed
 * once per type and cached in two dictionaries: one includes inherited fields and the other holds
 * declared-only fields. Types implementing IDtdVersionable get their own read and write callbacks.
 * Writing calls OnBeforeSerialize first. Reading records each instance in Versionables before its
 * fields are filled. CheckComposeTypeName recomposes a type's name, resolves it again and logs an
 * error when it does not lead back to the bound type.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Drasario.Serialization;

namespace Drasario.Common
{
	// -------------------------------------------------------------------------
	// DtdCSharpBinder
	public class DtdCSharpBinder : DtdBaseCSharpBinder
	{
		/// <summary>
		/// Keyed by the bound Type and filled lazily by GetFields. Once an entry is added, nothing
		/// in this class removes or refreshes it.
		/// </summary>
		readonly Dictionary<object, List<object>> _typesToFields;
		/// <summary>
		/// Same cache as _typesToFields, but the lists exclude inherited fields.
		/// </summary>
		readonly Dictionary<object, List<object>> _typesToFieldsDeclareOnly;
		/// <summary>
		/// Filled by the read callbacks in read order. Nothing in this class clears it, so entries
		/// build up across reads by the same binder.
		/// </summary>
		readonly List<IDtdVersionable> _versionables;
		/// <summary>
		/// Assembly name that DecomposeTypeName reports for types living in the generated assembly.
		/// </summary>
		public string DefaultAssembly = "Assembly-CSharp";

		public DtdCSharpBinder()
		{
			_typesToFields = new Dictionary<object, List<object>>();
			_typesToFieldsDeclareOnly = new Dictionary<object, List<object>>();
			_versionables = new List<IDtdVersionable>();

			this.AddPrimitiveTypes();
			this.AddStringType();
			this.AddEnumType();
			this.AddListType();
			this.AddDictionaryType();
			this.AddHashSetType();
			this.AddDateTime();
			this.AddBounds();
			this.AddAnimationCurve();
			this.AddVector2();
			this.AddVector3();
			this.AddVector4();
			this.AddMatrix4x4();
		}

		// ---------------------------------------------------------------------
		// Version
		public List<IDtdVersionable> Versionables {get {return (_versionables);}}
		public virtual int Version {get {return (Serializer.Version);}}
	
		// ---------------------------------------------------------------------
		// IDtdBindReader
		public override DtdReadInstance GetClassReader(DtdType type, bool hasParent)
		{
			// BindData must hold a Type here; any other object makes the cast throw.
			Type bindType = ((Type)type.BindData);
			if (typeof(IDtdVersionable).IsAssignableFrom(bindType))
			{
				// hasParent chooses the parent variant, which delegates to
				// DtdBinder.ReadClassParent instead of ReadClass.
				if (hasParent)
					return new DtdReadInstance(this.ReadClassParentCallback);
				else
					return new DtdReadInstance(this.ReadClassCallback);
			}
			else
				return base.GetClassReader(type, hasParent);
		}
		
		// ---------------------------------------------------------------------
		// IDtdBindWriter
		public override DtdWriteInstance GetClassWriter(DtdType type, bool hasParent)
		{
			Type bindType = ((Type)type.BindData);
			if (typeof(IDtdVersionable).IsAssignableFrom(bindType))
			{
				if (hasParent)
					return new DtdWriteInstance(WriteClassParentCallback);
				else
					return new DtdWriteInstance(WriteClassCallback);
			}
			else
				return base.GetClassWriter(type, hasParent);
		}
		
		/// <summary>
		/// Static, so it can be handed out as a delegate. OnBeforeSerialize runs before any field
		/// is written, so whatever state it sets is the state that gets serialized.
		/// </summary>
		public static void WriteClassCallback(DtdBinaryWriter stream, DtdType type, object data)
		{
			((IDtdVersionable) data).OnBeforeSerialize();
			DtdBinder.WriteClass(stream, type, data);
		}
		
		public static void WriteClassParentCallback(DtdBinaryWriter stream, DtdType type, object data)
		{
			((IDtdVersionable) data).OnBeforeSerialize();
			DtdBinder.WriteClassParent(stream, type, data);
		}

		public void ReadClassCallback(DtdBinaryReader stream, DtdType type, ref object data)
		{
			// The object is recorded before its fields are read, so data must already be an
			// instance that implements IDtdVersionable, or the cast throws.
			this._versionables.Add((IDtdVersionable)data);
			DtdBinder.ReadClass(stream, type, ref data);
		}
		
		public void ReadClassParentCallback(DtdBinaryReader stream, DtdType type, ref object data)
		{
			this._versionables.Add((IDtdVersionable)data);
			DtdBinder.ReadClassParent(stream, type, ref data);
		}

		// ---------------------------------------------------------------------
		// IDtdFieldBinder
		public override DtdWriteField GetFieldWriter() {return WriteField;}
		public override DtdReadField GetFieldReader() {return ReadField;}

		// ---------------------------------------------------------------------
		// Type
		public override object GetInstanceType(object instance)
		{
			// Throws if instance is null.
			return (instance.GetType());
		}

		public override bool IsIsAssignableFrom(object bindHeritedType, object bindBaseType)
		{
			// DtdTools.IsAssignableFrom signals success with a non-null result.
			return (DtdTools.IsAssignableFrom((Type)bindHeritedType, (Type)bindBaseType) != null);
		}

		public override object GetGenericDefinition(object bindType)
		{
			Type type = ((Type)bindType);
			// Type.GetGenericTypeDefinition throws for a type that is not generic.
			return (type.GetGenericTypeDefinition());
		}
		
		public override object GetBindTypeByFullName(DtdType type)
		{
			string fullName = ComposeTypeFullName(type);
			// This Type.GetType overload returns null rather than throwing when the name does not
			// resolve.
			Type result = Type.GetType(fullName);
			if (result != null)
				return result;
			return (null);
		}
		
		public override DtdCreateInstance GetInstanceCreator(DtdType type)
		{
			Type bindType = ((Type)type._bindData);
			// String is tested first because it has no parameterless constructor. Value types can
			// always be created by Activator even without a declared constructor.
			if (bindType == typeof(string))
				return new DtdCreateInstance(CreateStringInstance);
			else if ((bindType.IsValueType) ||
				(bindType.GetConstructor(Type.EmptyTypes) != null))
				return new DtdCreateInstance(CreateConstructedInstance);
			else
				return new DtdCreateInstance(CreateUninitializedInstance);
		}
		
		static private object CreateStringInstance(DtdType type)
		{
			return string.Empty;
		}
		
		static private object CreateConstructedInstance(DtdType type)
		{
			return Activator.CreateInstance((Type)type._bindData);
		}

		static private object CreateUninitializedInstance(DtdType type)
		{
			// No constructor or field initializer runs, so every field stays zero or null until
			// the reader fills it.
			return FormatterServices.GetUninitializedObject((Type)type._bindData);
		}
		
		// ---------------------------------------------------------------------
		// Fields
		public override List<object> GetFields(object bindType, bool declareOnly)
		{
			List<object> fields;
			// Picks the cache that matches the declareOnly mode, so the two kinds of lists never
			// mix.
			Dictionary<object, List<object>> typesToFields = (declareOnly == true) ? _typesToFieldsDeclareOnly : _typesToFields;
			if (typesToFields.TryGetValue(bindType, out fields) == true)
				return (fields);
			
			fields = new List<object>();
			// The list is cached before it is filled. It is only populated within this same call.
			typesToFields.Add(bindType, fields);
			
			Type type = (Type)bindType;
			BindingFlags flags;
			// For an enum, its public static fields are its members, and the instance value field
			// is left out.
			if (type.IsEnum)
				flags = BindingFlags.Static | BindingFlags.Public;
			else
			{
				// Non-public fields are included here. Which fields actually get serialized is
				// decided later, in IsSerializable.
				flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
				if (declareOnly)
					flags |= BindingFlags.DeclaredOnly;
			}
			
			FieldInfo[] reflectionFields = type.GetFields(flags);
			for (int i = 0; i < reflectionFields.Length; ++i)
				fields.Add(reflectionFields[i]);
			return (fields);
		}

		public override void GetField(object container, object field, out object type, out string name, out int defaultValue)
		{
			Type containerType = ((Type)container);
			FieldInfo fieldInfo = (FieldInfo)field;
			name = fieldInfo.Name;
			// An enum member is described as an int whose default is its constant. For example, a
			// member declared as B = 2 gives type int, name "B" and defaultValue 2.
			if (containerType.IsEnum)
			{
				type = typeof(int);
				defaultValue = Convert.ToInt32(fieldInfo.GetRawConstantValue());
			}
			else
			{
				type = fieldInfo.FieldType;
				defaultValue = 0;
			}
		}

		public override bool GetFieldFormerlySerializedAs(object field, out string name)
		{
			FieldInfo fieldInfo = (FieldInfo)field;
			if (fieldInfo.IsDefined(typeof(DtdFormerlySerializedAs), true) == true)
			{
				// Only the first matching attribute is used, and inherited attributes are searched
				// too.
				name = ((DtdFormerlySerializedAs)fieldInfo.GetCustomAttributes(typeof(DtdFormerlySerializedAs), true)[0]).Name;
				return true;
			}
			
			name = string.Empty;
			return false;
		}
		
		public override bool TryGetFieldFormerlyTypedAs(object field, out Type type)
		{
			FieldInfo fieldInfo = (FieldInfo)field;
			if (fieldInfo.IsDefined(typeof(DtdFormerlyTypedAs), true) == true)
			{
				// Same lookup as for DtdFormerlySerializedAs. It reports the type the field held
				// before.
				type = ((DtdFormerlyTypedAs)fieldInfo.GetCustomAttributes(typeof(DtdFormerlyTypedAs), true)[0]).FormerType;
				return true;
			}
			
			type = null;
			return false;
		}

		// ---------------------------------------------------------------------
		// IDtdTypeBinder
		public virtual bool AcceptType(Type type)
		{
			// Always exclude object.
			if (typeof(object) == type)
				return false;

			// Always include used types.
			if (FindType(type) != null)
				return true;
			
			// Exclude all system types.
			if (type.FullName == null)
				return false;
			
			// FindType has already accepted known types, so this exclusion applies only to types
			// not yet in use.
			if(type.FullName.StartsWith("System."))
			    return false;
			
			// Any full name that begins with "Unity" is rejected, not only names in a namespace of
			// that exact name.
			if(type.FullName.StartsWith("Unity"))
			    return false;

			return true;
		}
		
		public override object GetParentType(object bindType)
		{
			Type type = ((Type)bindType);
			Type baseType = type.BaseType;
			if (baseType == null)
				return null;

			// When AcceptType rejects the base, such as System.Object, the type is treated as
			// having no parent.
			if (AcceptType(baseType) == false)
				return null;

			return (baseType);
		}
		
		public override List<object> GetInterfaces(object bindType)
		{
			Type type = (Type)bindType;
			List<object> interfacesTypeList = new List<object>();
			// Only interfaces declared directly on the type are considered, and each one must pass
			// AcceptType.
			foreach (Type interFaceType in DtdTools.GetInterfacesDeclareOnly(type))
			{
				if (AcceptType(interFaceType))
					interfacesTypeList.Add(interFaceType);
			}

			return (interfacesTypeList);
		}

		public override DtdTypeFlags GetFlags(object bindType)
		{
			Type type = (Type)bindType;
			// Each property adds its own bit. For example, int yields ValueType, Primitive and
			// Serializable.
			return (
			DtdTypeFlags.None |
				(type.IsInterface ? DtdTypeFlags.Interface : 0) |
				(type.IsGenericType ? DtdTypeFlags.Generic : 0) |
				(type.IsGenericTypeDefinition ? DtdTypeFlags.GenericDefinition : 0) |
				(type.IsGenericParameter ? DtdTypeFlags.GenericParameter : 0) |
				(type.IsValueType ? DtdTypeFlags.ValueType : 0) |
				(type.IsEnum ? DtdTypeFlags.Enum : 0) |
				(type.IsPrimitive ? DtdTypeFlags.Primitive : 0) |
				(type == typeof(string) ? DtdTypeFlags.String : 0) |
				(type.IsSerializable ? DtdTypeFlags.Serializable : 0)
			);
		}

		public override bool IsSerializable(DtdField field, bool read)
		{
			bool canBeSerialized;
			FieldInfo info = (FieldInfo)field._bindData;
			// A field qualifies if it is public or marked DtdSerializeField. Then the
			// direction-specific attribute can exclude it. For example, a private field marked
			// DtdSerializeField and DtdDontWrite is read but never written.
			canBeSerialized = info.IsPublic || info.IsDefined(typeof(DtdSerializeField), true);
			if (read == true)
				canBeSerialized = canBeSerialized && (info.IsDefined(typeof(DtdDontRead), true) == false);
			else
				canBeSerialized = canBeSerialized && (info.IsDefined(typeof(DtdDontWrite), true) == false);
			return (canBeSerialized);
		}

		// ---------------------------------------------------------------------
		// Read / Write Field
		static public void WriteField(DtdBinaryWriter stream, DtdField field, object container)
		{
			// Get value.
			object value = ((FieldInfo)field._bindData).GetValue(container);

			// Write value.
			field._type._writerReference(stream, field._type, value);
		}
		
		static public void ReadField(DtdBinaryReader stream, DtdField field, ref object container)
		{
			// Get value.
			FieldInfo info = ((FieldInfo)field._bindData);
			// The current value is fetched first so the reader receives the existing object.
			// SetValue then writes the result back, which is needed when the field holds a value
			// type and the reader changed a boxed copy.
			object value = info.GetValue(container);

			// Read value.
			field._type._readerReference(stream, field._type, ref value);

			// Set value.
			info.SetValue(container, value);
		}
		
		// ---------------------------------------------------------------------
		// Type Composition
		public override List<object> GetSubTypes(object bindType)
		{
			Type type = (Type)bindType;
			List<object> subTypes = new List<object>();
			// Returns an empty list for non-generic types. For a Dictionary<string,int> it yields
			// string and int, and for a generic definition it yields its generic parameters.
			Type[] resultTypes = type.GetGenericArguments();
			for (int i = 0; i < resultTypes.Length; ++i)
			{
				subTypes.Add(resultTypes[i]);
			}
			return (subTypes);
		}

		public override void DecomposeTypeName(object bindType, out string name, out string nameSpace, out object enclosingType, out string assembly)
		{
			Type type = (Type)bindType;
			name = type.Name;
		  	// Drops everything from the last GenericPrefix onward, so the generic part is not
		  	// included in the name.
		  	int index = name.LastIndexOf(DtdBinder.GenericPrefix);
			if (index >= 0)
				name = name.Substring(0, index);
			// Keeps only the text after the last NameSpaceSeparator, if one is present.
			index = name.LastIndexOf(DtdBinder.NameSpaceSeparator);
			if (index >= 0)
				name = name.Substring(index + 1);
			nameSpace = type.Namespace == null ? string.Empty : type.Namespace;
			// DeclaringType is null for top-level types.
			enclosingType = type.DeclaringType;
			// A DtdSourceAssembly attribute overrides the real assembly name.
			DtdSourceAssembly att = DtdTools.GetAttribute<DtdSourceAssembly>(type);
			if (att != null)
				assembly = att.Name;
			else
			{
				assembly = type.Assembly.GetName().Name;
				// Any assembly whose name contains the generated-assembly marker is reported as
				// DefaultAssembly instead.
				if (assembly.Contains(DtdCSharpCodeGenerator.GeneratedAssembly))
					assembly = DefaultAssembly;
			}
		}

		public override void CheckComposeTypeName(DtdType type)
		{
			string fullName = ComposeTypeFullName(type);
			Type t = Type.GetType(fullName);
			// If the composed name resolves to a different type, or to nothing, the round trip has
			// failed.
			if ((Type)type._bindData != t)
			{
				Type bindType = (Type)type.BindData;
				if (bindType.FullName != null && type.IsGenericDefinition == false && DtdSerializer.IsSystem(type) == false)
				{
					// Open generic types are skipped without logging.
					if (bindType.ContainsGenericParameters == true)
						return;

					fullName = ComposeTypeFullName(type);
					global::Drasario.Common.DtdTools.LogError("Failed to compose type name " + ((Type)type._bindData).AssemblyQualifiedName);
				}
			}
		}
	}
}
