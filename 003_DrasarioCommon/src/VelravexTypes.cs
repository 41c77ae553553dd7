namespace Drasario.Common
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using Drasario.Common;

    /// <summary>
    /// Compares by identity, not Equals, so distinct but equal objects stay separate.
    /// RuntimeHelpers.GetHashCode matches that rule even when GetHashCode is overridden.
    /// </summary>
    public class VelravexObjectReferenceEqualityComparer<Type> : IEqualityComparer<Type>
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

    public sealed class VelravexSourceAssembly : System.Attribute
    {
        public readonly string Name;

        public VelravexSourceAssembly(string name)
        {
            this.Name = name;
        }
    }

    public sealed class VelravexFormerlySerializedAs : System.Attribute
    {
        public readonly string Name;

        public VelravexFormerlySerializedAs(string name)
        {
            this.Name = name;
        }
    }

    /// <summary>
    /// Both types are stored as given; nothing here checks them for null.
    /// </summary>
    public sealed class VelravexFormerlyTypedAs : System.Attribute
    {
        public readonly Type FormerType;
        public readonly Type ConverterType;

        public VelravexFormerlyTypedAs(Type formerType, Type converterType)
        {
            this.FormerType = formerType;
            this.ConverterType = converterType;
        }
    }

    /// <summary>
    /// Lets a property editor rebuild an object from edited property values instead of changing the
    /// existing instance in place.
    /// </summary>
    public class VelravexValueTypeTypeConverter : ExpandableObjectConverter
    {
        public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override object CreateInstance(ITypeDescriptorContext context, System.Collections.IDictionary propertyValues)
        {
            if (propertyValues == null)
            {
                throw new ArgumentNullException();
            }
            // Requires a non-null context with a PropertyDescriptor, and a parameterless
            // constructor on the property type.
            object obj = Activator.CreateInstance(context.PropertyDescriptor.PropertyType);
            foreach (System.Collections.DictionaryEntry item in propertyValues)
            {
                // Keys are matched to public property names. Unknown or read-only names are
                // skipped silently, and Convert.ChangeType throws if a value cannot be converted.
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
    /// A tree node whose Parent link and the parent's Children list are kept in step by the Parent
    /// setter.
    /// </summary>
    public class VelravexTreeNode<Type> where Type : class
    {
        private VelravexTreeNode<Type> _parent;

        public Type Data { get; set; }

        public List<VelravexTreeNode<Type>> Children { get; set; }

        public VelravexTreeNode<Type> Parent
        {
            get
            {
                return this._parent;
            }

            // Assigning null detaches the node. Assigning the same parent again moves the node to
            // the end of the Children list.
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

        public VelravexTreeNode(Type data)
        {
            this.Data = data;
            this.Children = new List<VelravexTreeNode<Type>>();
        }

        /// <summary>
        /// Returns a root with null Data that holds every top-level node. Items are dictionary
        /// keys, so they must be non-null, and duplicates share one node. An empty list gives a
        /// root without children. Items whose parents form a cycle end up unreachable from the
        /// root.
        /// </summary>
        public static VelravexTreeNode<Type> CreateTreeFromParents(List<Type> items, Func<Type, Type> parentFunc)
        {
            VelravexTreeNode<Type> res = new VelravexTreeNode<Type>(default(Type));
            Dictionary<Type, VelravexTreeNode<Type>> lookup = new Dictionary<Type, VelravexTreeNode<Type>>();

            for (int i = 0; i < items.Count; i++)
            {
                Type root = items[i];
                VelravexTreeNode<Type> current = null;
                if (!lookup.TryGetValue(root, out current))
                {
                    current = new VelravexTreeNode<Type>(root);
                    lookup.Add(root, current);
                }

                Type parent = parentFunc(root);
                if (parent != null)
                {
                    VelravexTreeNode<Type> currentParent = null;
                    if (!lookup.TryGetValue(parent, out currentParent))
                    {
                        currentParent = new VelravexTreeNode<Type>(parent);
                        // A parent seen before its own entry in items hangs under the root for
                        // now. When it comes up in items, the Parent setter moves it under its own
                        // parent.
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
    /// Describes one serialized field: its name, resolved type, default value and the
    /// binder-specific data it came from.
    /// </summary>
    [TypeConverter(typeof(VelravexValueTypeTypeConverter))]
    public class VelravexField
    {
        internal string _name;
        public VelravexType _type;
        internal int _defaultValue;
        internal int _attributes;

        public object _bindData;

        internal VelravexWriteField _writer;
        internal VelravexReadField _reader;

        public String Name
        {
            get
            {
                return this._name;
            }
        }

        public VelravexType Type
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
    /// Describes one type for the binary format. _index is its position in VelravexTypeCache._types.
    /// </summary>
    [TypeConverter(typeof(VelravexValueTypeTypeConverter))]
    public class VelravexType
    {
        internal string _bindName;
        internal string _name;
        internal string _nameSpace;
        internal string _assembly;

        internal VelravexType _enclosingType;
        internal VelravexType _parentType;
        internal VelravexType _genericDefinition;

        internal VelravexTypeFlags _flags;
        internal List<VelravexType> _subTypes;
        internal List<VelravexType> _interfaces;

        internal int _attributes;
        internal int _index;
        internal List<VelravexField> _fields;
        internal object _bindData;
        internal object _defaultValue;
        internal List<object> _instances;

        internal VelravexWriteInstance _writer;
        internal VelravexReadInstance _reader;
        internal VelravexSkipInstance _skiper;
        internal VelravexEqualsInstance _equals;

        public VelravexWriteInstance _writerReference;
        public VelravexReadInstance _readerReference;
        internal VelravexSkipInstance _skiperReference;

        internal Dictionary<object, int> _instancesToIndex;
        internal VelravexCreateInstance _instanceCreator;

        public VelravexType()
        {
            this._subTypes = new List<VelravexType>();
            this._interfaces = new List<VelravexType>();
            this._fields = new List<VelravexField>();
            this._instances = new List<object>();
            this._nameSpace = String.Empty;
            this._bindName = String.Empty;
            // Instances are indexed by identity, so equal but distinct objects get separate
            // indices.
            this._instancesToIndex = new Dictionary<object, int>(new VelravexObjectReferenceEqualityComparer<object>());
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

        public VelravexType EnclosingType
        {
            get
            {
                return this._enclosingType;
            }
        }

        public VelravexType ParentType
        {
            get
            {
                return this._parentType;
            }
        }

        public List<VelravexType> Interfaces
        {
            get
            {
                return this._interfaces;
            }
        }

        public List<VelravexType> SubTypes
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

        public List<VelravexField> Fields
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

        public VelravexWriteInstance Writer
        {
            get
            {
                return this._writer;
            }
        }

        public VelravexReadInstance Reader
        {
            get
            {
                return this._reader;
            }
        }

        public VelravexWriteInstance WriterReference
        {
            get
            {
                return this._writerReference;
            }
        }

        public VelravexReadInstance ReaderReference
        {
            get
            {
                return this._readerReference;
            }
        }

        public VelravexSkipInstance SkiperReference
        {
            get
            {
                return this._skiperReference;
            }
        }

        public bool IsPrimitive
        {
            get
            {
                return HasFlag(VelravexTypeFlags.Primitive);
            }
            set
            {
                SetFlag(VelravexTypeFlags.Primitive, value);
            }
        }

        public bool IsInterface
        {
            get
            {
                return HasFlag(VelravexTypeFlags.Interface);
            }
            set
            {
                SetFlag(VelravexTypeFlags.Interface, value);
            }
        }

        public bool IsGeneric
        {
            get
            {
                return HasFlag(VelravexTypeFlags.Generic);
            }
            set
            {
                SetFlag(VelravexTypeFlags.Generic, value);
            }
        }

        public bool IsGenericDefinition
        {
            get
            {
                return HasFlag(VelravexTypeFlags.GenericDefinition);
            }
            set
            {
                SetFlag(VelravexTypeFlags.GenericDefinition, value);
            }
        }

        public bool IsGenericParameter
        {
            get
            {
                return HasFlag(VelravexTypeFlags.GenericParameter);
            }
            set
            {
                SetFlag(VelravexTypeFlags.GenericParameter, value);
            }
        }

        public bool IsValueType
        {
            get
            {
                return HasFlag(VelravexTypeFlags.ValueType);
            }
            set
            {
                SetFlag(VelravexTypeFlags.ValueType, value);
            }
        }

        public bool IsEnum
        {
            get
            {
                return HasFlag(VelravexTypeFlags.Enum);
            }
            set
            {
                SetFlag(VelravexTypeFlags.Enum, value);
            }
        }

        public bool IsString
        {
            get
            {
                return HasFlag(VelravexTypeFlags.String);
            }
            set
            {
                SetFlag(VelravexTypeFlags.String, value);
            }
        }

        public bool IsSerializable
        {
            get
            {
                return HasFlag(VelravexTypeFlags.Serializable);
            }
            set
            {
                SetFlag(VelravexTypeFlags.Serializable, value);
            }
        }

        public bool IsStruct
        {
            get
            {
                // A struct here is any value type that is not a string, an enum or a primitive.
                return !this.IsString && !this.IsEnum && !this.IsPrimitive && this.IsValueType;
            }
        }

        public bool IsReferencable
        {
            get
            {
                // Only these types receive a separate reference writer in VelravexTypeCache; all
                // others reuse their plain writer.
                return !this.IsValueType && !this.IsEnum && !this.IsString;
            }
        }

        public bool IsCollection
        {
            get
            {
                // A collection is recognized only by the binder's list or dictionary bind name,
                // not by its interfaces.
                return this._bindName == VelravexBinder.ListName || this._bindName == VelravexBinder.DictionaryName;
            }
        }

        public bool HasFlag(VelravexTypeFlags flag)
        {
            return (_flags & flag) != 0;
        }

        public void SetFlag(VelravexTypeFlags flag, bool enable)
        {
            // Example: with flags Enum|ValueType, SetFlag(Enum, false) leaves only ValueType set.
            _flags = enable ? _flags | flag : _flags & ~flag;
        }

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

        public List<String> GetFieldNames()
        {
            List<String> fields = new List<String>();
            for (int i = 0; i < this.Fields.Count; i++)
            {
                fields.Add(this.Fields[i].Name);
            }
            return fields;
        }

        public string TypeName
        {
            get
            {
                // Appends sub types recursively, for example "Dictionary<String, List<Int32>>"
                // when those are the stored names.
                string result = this._name;
                if (this._subTypes.Count > 0)
                {
                    result += "<";
                    for (int i = 0; i < this._subTypes.Count; i++)
                    {
                        VelravexType sub = this._subTypes[i];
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
