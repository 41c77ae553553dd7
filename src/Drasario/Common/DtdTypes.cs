/*
 * Metadata and helpers for a binary serialization format. DtdType describes one type: its names,
 * its enclosing, parent and generic-definition types, its subtypes and interfaces, a DtdTypeFlags
 * bit set, and its fields as DtdField entries. It also has slots for writer, reader, skipper,
 * equality and creator callbacks, plus the instances it tracks, indexed by object identity through
 * the reference comparer. The three attributes only record names or types given at the use site.
 * DtdValueTypeTypeConverter lets a property editor rebuild an object from a dictionary of property
 * values, and DtdTreeNode builds a tree from a flat list and a parent lookup.
 */
namespace Drasario.Common
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using Drasario.Common;

    /// <summary>
    /// The type parameter named Type hides System.Type inside this class. Equality is object
    /// identity, and RuntimeHelpers.GetHashCode ignores any GetHashCode override, so two distinct
    /// objects that Equals would call equal stay separate keys.
    /// </summary>
    public class DtdObjectReferenceEqualityComparer<Type> : IEqualityComparer<Type>
    {
        public bool Equals(Type x, Type y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(Type obj)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>
    /// Attribute that holds one name given at the use site; with no AttributeUsage it takes the
    /// defaults: any target, once per target.
    /// </summary>
    public sealed class DtdSourceAssembly : System.Attribute
    {
        public readonly string Name;

        public DtdSourceAssembly(string name)
        {
            this.Name = name;
        }
    }

    /// <summary>
    /// Same shape as DtdSourceAssembly: it only records the name given.
    /// </summary>
    public sealed class DtdFormerlySerializedAs : System.Attribute
    {
        public readonly string Name;

        public DtdFormerlySerializedAs(string name)
        {
            this.Name = name;
        }
    }

    /// <summary>
    /// Here Type is System.Type, not a generic parameter. Both types are stored as given, and null
    /// is accepted for either.
    /// </summary>
    public sealed class DtdFormerlyTypedAs : System.Attribute
    {
        public readonly Type FormerType;
        public readonly Type ConverterType;

        public DtdFormerlyTypedAs(Type formerType, Type converterType)
        {
            this.FormerType = formerType;
            this.ConverterType = converterType;
        }
    }

    public class DtdValueTypeTypeConverter : ExpandableObjectConverter
    {
        /// <summary>
        /// Returning true tells a property editor to rebuild the value through CreateInstance when
        /// one of its child properties changes, instead of setting that property on the existing
        /// object.
        /// </summary>
        public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>
        /// Creates an instance of the edited property's type through its parameterless constructor,
        /// then copies each entry onto the public property with the same name. Entries naming no
        /// property or a read-only one are skipped, and a value Convert.ChangeType can't convert
        /// makes it throw.
        /// </summary>
        public override object CreateInstance(ITypeDescriptorContext context, System.Collections.IDictionary propertyValues)
        {
            if (propertyValues == null)
            {
                throw new ArgumentNullException();
            }
            // For a struct this is a boxed copy; PropertyInfo.SetValue changes the box itself, so
            // the returned object carries the new values.
            object obj = Activator.CreateInstance(context.PropertyDescriptor.PropertyType);
            foreach (System.Collections.DictionaryEntry item in propertyValues)
            {
                PropertyInfo pi = context.PropertyDescriptor.PropertyType.GetProperty(item.Key.ToString());
                if (pi != null && pi.CanWrite)
                {
                    pi.SetValue(obj, Convert.ChangeType(item.Value, pi.PropertyType), null);
                }
            }
            return obj;
        }
    }

    /// <summary>
    /// Type is the generic parameter here, limited to reference types so that a missing parent can
    /// be tested with null.
    /// </summary>
    public class DtdTreeNode<Type> where Type : class
    {
        private DtdTreeNode<Type> _parent;

        public Type Data { get; set; }

        public List<DtdTreeNode<Type>> Children { get; set; }

        public DtdTreeNode<Type> Parent
        {
            get
            {
                return this._parent;
            }

            // Keeps both links in step: the node leaves the old parent's Children and joins the
            // new one's. Setting the same parent again moves the node to the end of that list, and
            // setting null detaches it.
            set
            {
                if (this._parent != null)
                {
                    this._parent.Children.Remove(this);
                }
                this._parent = value;
                if (this._parent != null)
                {
                    this._parent.Children.Add(this);
                }
            }
        }

        public DtdTreeNode(Type data)
        {
            this.Data = data;
            this.Children = new List<DtdTreeNode<Type>>();
        }

        /// <summary>
        /// Returns a root node with null Data whose descendants follow parentFunc; items are
        /// matched through a dictionary using the default equality of Type. Example: items [B, A]
        /// with parentFunc(B) = A and parentFunc(A) = null. Pass 0 creates B, finds no node for A,
        /// creates A under the root and puts B under A. Pass 1 finds A and sets its Parent to the
        /// root again, which moves it to the end of the root's children, giving root, A, B.
        /// </summary>
        public static DtdTreeNode<Type> CreateTreeFromParents(List<Type> items, Func<Type, Type> parentFunc)
        {
            // Parent of every top-level node: items whose parentFunc gives null, and parents first
            // seen through a child that never appear in items themselves.
            DtdTreeNode<Type> res = new DtdTreeNode<Type>(default(Type));
            Dictionary<Type, DtdTreeNode<Type>> lookup = new Dictionary<Type, DtdTreeNode<Type>>();

            for (int i = 0; i < items.Count; i++)
            {
                Type root = items[i];
                DtdTreeNode<Type> current = null;
                // An item listed twice reuses its node; the second pass sets Parent again, moving
                // the node to the end of its parent's children.
                if (!lookup.TryGetValue(root, out current))
                {
                    current = new DtdTreeNode<Type>(root);
                    lookup.Add(root, current);
                }

                Type parent = parentFunc(root);
                if (parent != null)
                {
                    DtdTreeNode<Type> currentParent = null;
                    // A parent seen for the first time is placed under the root for now; if it
                    // appears later in items, its own pass sets Parent again and moves it.
                    if (!lookup.TryGetValue(parent, out currentParent))
                    {
                        currentParent = new DtdTreeNode<Type>(parent);
                        currentParent.Parent = res;
                        lookup.Add(parent, currentParent);
                        current.Parent = currentParent;
                    }
                    else
                    {
                        current.Parent = currentParent;
                    }
                }
                else
                {
                    current.Parent = res;
                }
            }
            return res;
        }
    }

    /// <summary>
    /// The public properties only read their backing fields; _type and _bindData are also public
    /// fields, so they can be changed from outside the assembly, while the others are internal.
    /// </summary>
    [TypeConverter(typeof(DtdValueTypeTypeConverter))]
    public class DtdField
    {
        internal string _name;
        public DtdType _type;
        internal int _defaultValue;
        internal int _attributes;

        public object _bindData;

        internal DtdWriteField _writer;
        internal DtdReadField _reader;

        public String Name
        {
            get
            {
                return this._name;
            }
        }

        public DtdType Type
        {
            get
            {
                return this._type;
            }
        }

        public int DefaultValue
        {
            get
            {
                return this._defaultValue;
            }
        }

        public object BindData
        {
            get
            {
                return this._bindData;
            }
        }
    }

    /// <summary>
    /// Describes one type for the binary format. _index is its position in DtdTypeCache._types.
    /// </summary>
    [TypeConverter(typeof(DtdValueTypeTypeConverter))]
    public class DtdType
    {
        internal string _bindName;
        internal string _name;
        internal string _nameSpace;
        internal string _assembly;

        internal DtdType _enclosingType;
        internal DtdType _parentType;
        internal DtdType _genericDefinition;

        internal DtdTypeFlags _flags;
        internal List<DtdType> _subTypes;
        internal List<DtdType> _interfaces;

        internal int _attributes;
        internal int _index;
        internal List<DtdField> _fields;
        internal object _bindData;
        internal object _defaultValue;
        internal List<object> _instances;

        internal DtdWriteInstance _writer;
        internal DtdReadInstance _reader;
        internal DtdSkipInstance _skiper;
        internal DtdEqualsInstance _equals;

        public DtdWriteInstance _writerReference;
        public DtdReadInstance _readerReference;
        internal DtdSkipInstance _skiperReference;

        /// <summary>
        /// Keyed by object identity through the reference comparer, so an instance that overrides
        /// Equals still gets its own entry.
        /// </summary>
        internal Dictionary<object, int> _instancesToIndex;
        internal DtdCreateInstance _instanceCreator;

        /// <summary>
        /// The lists and the dictionary start empty, and NameSpace and BindName start as empty
        /// strings, while _name and _assembly stay null until set.
        /// </summary>
        public DtdType()
        {
            this._subTypes = new List<DtdType>();
            this._interfaces = new List<DtdType>();
            this._fields = new List<DtdField>();
            this._instances = new List<object>();
            this._nameSpace = String.Empty;
            this._bindName = String.Empty;
            this._instancesToIndex = new Dictionary<object, int>(new DtdObjectReferenceEqualityComparer<object>());
        }

        public String BindName
        {
            get
            {
                return this._bindName;
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }
        }

        public String NameSpace
        {
            get
            {
                return this._nameSpace;
            }
        }

        public String Assembly
        {
            get
            {
                return this._assembly;
            }
        }

        public DtdType EnclosingType
        {
            get
            {
                return this._enclosingType;
            }
        }

        public DtdType ParentType
        {
            get
            {
                return this._parentType;
            }
        }

        public List<DtdType> Interfaces
        {
            get
            {
                return this._interfaces;
            }
        }

        public List<DtdType> SubTypes
        {
            get
            {
                return this._subTypes;
            }
        }

        public int Index
        {
            get
            {
                return this._index;
            }
        }

        public List<DtdField> Fields
        {
            get
            {
                return this._fields;
            }
        }

        public object BindData
        {
            get
            {
                return this._bindData;
            }
        }

        public object DefaultValue
        {
            get
            {
                return this._defaultValue;
            }
        }

        public List<object> Instances
        {
            get
            {
                return this._instances;
            }
        }

        public DtdWriteInstance Writer
        {
            get
            {
                return this._writer;
            }
        }

        public DtdReadInstance Reader
        {
            get
            {
                return this._reader;
            }
        }

        public DtdWriteInstance WriterReference
        {
            get
            {
                return this._writerReference;
            }
        }

        public DtdReadInstance ReaderReference
        {
            get
            {
                return this._readerReference;
            }
        }

        public DtdSkipInstance SkiperReference
        {
            get
            {
                return this._skiperReference;
            }
        }

        /// <summary>
        /// Each Is* flag property reads or writes one DtdTypeFlags bit in _flags through HasFlag
        /// and SetFlag; setting one leaves the other bits alone.
        /// </summary>
        public bool IsPrimitive
        {
            get
            {
                return HasFlag(DtdTypeFlags.Primitive);
            }
            set
            {
                SetFlag(DtdTypeFlags.Primitive, value);
            }
        }

        public bool IsInterface
        {
            get
            {
                return HasFlag(DtdTypeFlags.Interface);
            }
            set
            {
                SetFlag(DtdTypeFlags.Interface, value);
            }
        }

        public bool IsGeneric
        {
            get
            {
                return HasFlag(DtdTypeFlags.Generic);
            }
            set
            {
                SetFlag(DtdTypeFlags.Generic, value);
            }
        }

        public bool IsGenericDefinition
        {
            get
            {
                return HasFlag(DtdTypeFlags.GenericDefinition);
            }
            set
            {
                SetFlag(DtdTypeFlags.GenericDefinition, value);
            }
        }

        public bool IsGenericParameter
        {
            get
            {
                return HasFlag(DtdTypeFlags.GenericParameter);
            }
            set
            {
                SetFlag(DtdTypeFlags.GenericParameter, value);
            }
        }

        public bool IsValueType
        {
            get
            {
                return HasFlag(DtdTypeFlags.ValueType);
            }
            set
            {
                SetFlag(DtdTypeFlags.ValueType, value);
            }
        }

        public bool IsEnum
        {
            get
            {
                return HasFlag(DtdTypeFlags.Enum);
            }
            set
            {
                SetFlag(DtdTypeFlags.Enum, value);
            }
        }

        public bool IsString
        {
            get
            {
                return HasFlag(DtdTypeFlags.String);
            }
            set
            {
                SetFlag(DtdTypeFlags.String, value);
            }
        }

        public bool IsSerializable
        {
            get
            {
                return HasFlag(DtdTypeFlags.Serializable);
            }
            set
            {
                SetFlag(DtdTypeFlags.Serializable, value);
            }
        }

        /// <summary>
        /// A value type not marked as string, enum or primitive: flags ValueType and Enum give
        /// false, while ValueType alone gives true.
        /// </summary>
        public bool IsStruct
        {
            get
            {
                return !this.IsString && !this.IsEnum && !this.IsPrimitive && this.IsValueType;
            }
        }

        /// <summary>
        /// A string is excluded by its flag even though .NET strings are reference types, and an
        /// enum by its flag whatever ValueType says.
        /// </summary>
        public bool IsReferencable
        {
            get
            {
                // Only these types receive a separate reference writer in DtdTypeCache; all
                // others reuse their plain writer.
                return !this.IsValueType && !this.IsEnum && !this.IsString;
            }
        }

        /// <summary>
        /// Exact match of the bind name against the two names from DtdBinder; any other bind name,
        /// including the empty default, does not count as a collection here.
        /// </summary>
        public bool IsCollection
        {
            get
            {
                return this._bindName == DtdBinder.ListName || this._bindName == DtdBinder.DictionaryName;
            }
        }

        /// <summary>
        /// True when any bit of flag is set in _flags, so passing a combination such as Enum |
        /// String asks whether either one is set.
        /// </summary>
        public bool HasFlag(DtdTypeFlags flag)
        {
            return (_flags & flag) != 0;
        }

        /// <summary>
        /// Sets or clears exactly the bits in flag, leaving the others as they were.
        /// </summary>
        public void SetFlag(DtdTypeFlags flag, bool enable)
        {
            _flags = enable ? _flags | flag : _flags & ~flag;
        }

        /// <summary>
        /// Looks only at direct subtypes: with subtypes [Int32, T], where T is flagged
        /// GenericParameter, it gives true, but a subtype that only holds a parameter among its own
        /// subtypes does not count.
        /// </summary>
        public bool HasGenericParameters
        {
            get
            {
                for (int i = 0; i < this.SubTypes.Count; i++)
                {
                    if (this.SubTypes[i].IsGenericParameter)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns a new list in Fields order on each call, so changing it doesn't affect the type.
        /// </summary>
        public List<String> GetFieldNames()
        {
            List<String> fields = new List<String>();
            for (int i = 0; i < this.Fields.Count; i++)
            {
                fields.Add(this.Fields[i].Name);
            }
            return fields;
        }

        /// <summary>
        /// Built recursively from subtype names: a type named Dictionary whose subtypes are String
        /// and a List with subtype Int32 gives "Dictionary&lt;String, List&lt;Int32&gt;&gt;". With
        /// no subtypes it is just _name.
        /// </summary>
        public string TypeName
        {
            get
            {
                string result = this._name;
                if (this._subTypes.Count > 0)
                {
                    result += "<";
                    for (int i = 0; i < this._subTypes.Count; i++)
                    {
                        DtdType sub = this._subTypes[i];
                        result += sub.TypeName;
                        if (i != this._subTypes.Count - 1)
                        {
                            result += ", ";
                        }
                    }
                    result += ">";
                }
                return result;
            }
        }
    }
}
