/*
 * Maps the serializer's type descriptions (DtdType) onto a host type system through abstract
 * hooks, and supplies shared logic for composing type names and for writing, reading and skipping
 * references and class fields. A reference is stored as an int type index (-1 for null), then a
 * per-type instance index and a bool saying whether the instance's fields follow. Instances are
 * remembered in each DtdType's instance list, so a repeated reference writes only its indexes. In
 * recursive mode the fields are handled on the spot; in iterative mode entries are pushed onto
 * WriteReferenceStack or ReadReferenceStack instead. IterativeSerializationEnabled and
 * Serializer.Version choose the mode and the class field order, so the write, read and skip
 * choices must agree for a stream to round-trip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Linq;
using UnityEngine;

namespace Drasario.Common
{
    //此抽象类将序列化类型绑定到运行时类型系统
    /// <summary>
    /// Binds the serializer's types to a runtime type system.
    /// </summary>
    public abstract class DtdBinder
    {

        //区分命名空间、枚举、List 等常量字符串名，如果有修改，请给出明确的 Release Notes 说明
        /// <summary>
        /// Separator between an enclosing type and its nested type.
        /// </summary>
        public static readonly string EnclosingSuffix = "+";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc., 
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string GenericPrefix = "`";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string GroupPrefix = "[";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string GroupSuffix = "]";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string GroupSeparator = ",";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string NameSpaceSeparator = ".";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string Space = " ";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string EnumerationName = "Enum";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string ListName = "List";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string ArrayName = "Array";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string DictionaryName = "Dictionary";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string DateTimeName = "DateTime";
        /// <summary>
        /// Constant string name that distinguishes namespaces, enumerations, Lists, etc.,
        /// if there are modifications, please provide a clear Release Notes description.
        /// </summary>
        public static readonly string StringName = "String";

        //可序列化类型列表
        /// <summary>
        /// List of serializable types.
        /// </summary>
        public List<DtdType> Types = new List<DtdType>();

        //支持迭代方式序列化，只能影响对象类型，UnityEngine.Object 和其子类仍然是递归序列化。
        /// <summary>
        /// Support iterative serialization,
        /// which can only affect the object type.
        /// UnityEngine.Object and its subclasses are still recursively serialized.
        /// </summary>
        public virtual bool IterativeSerializationEnabled
        {
            // Returns false here, so unless a subclass overrides it, GetReferenceWriter,
            // GetReferenceReader and GetReferenceSkiper all pick their recursive variants.
            get { return false; }
        }
        //迭代方式序列化引用出栈时的读入堆栈，只暂时存储一下引用对象，以便出栈时读取赋值
        /// <summary>
        /// The read stack when the iterative serialization reference is out of the stack,
        /// only the referenced object is temporarily stored, 
        /// so that it can be read and assigned when the stack is outbound
        /// </summary>
        public Stack<DtdReadReferenceData> ReadReferenceStack = new Stack<DtdReadReferenceData>();
        //迭代方式序列化引用入栈时的写入堆栈，只暂时存储一下引用对象，以便写入类型名时知道真实类型
        /// <summary>
        /// The write stack when the iterative serialization reference is pushed,
        /// only the referenced object is temporarily stored, 
        /// so that I know the real type when I write the type name.
        /// </summary>
        public Stack<DtdWriteReferenceData> WriteReferenceStack = new Stack<DtdWriteReferenceData>();
        //完成绑定之后调用的回调函数
        /// <summary>
        /// The callback function called after the binding is finished.
        /// </summary>
        public virtual void BindingIsFinish() { }

        //有些类型声明可以优化或者增加必要功能等处理
        /// <summary>
        /// Some type declarations can be optimized or add necessary functions.
        /// </summary>
        public virtual void CheckComposeTypeName(DtdType type) { }

        //返回跳过类型的默认委托，如果绑定平台有特殊要求可以修改该函数
        /// <summary>
        /// Returns the default delegate of the skip type,
        /// which can be modified if the binding platform has special requirements.
        /// </summary>
        public virtual DtdReadField GetFieldSkiper()
        {
            // Wraps the static SkipField, which hands the work to the field type's
            // _skiperReference, so a skipped field consumes its data through its own type.
            return new DtdReadField(DtdBinder.SkipField);
        }

        /// <summary>
        /// Serializer.
        /// </summary>
        public DtdSerializer Serializer;
        /// <summary>
        /// Gets the type of the instance.
        /// </summary>
        public abstract object GetInstanceType(object instance);
        /// <summary>
        /// Determines whether this instance is serializable the specified field read.
        /// </summary>
        public abstract bool IsSerializable(DtdField field, bool read);
        /// <summary>
        /// Determines whether this instance is object system the specified type.
        /// </summary>
        public bool IsObjectSystem(DtdType type) { return type.Name == "Object" && type.NameSpace == "System"; }
        /// <summary>
        /// Gets the fields.
        /// </summary>
        public abstract List<object> GetFields(object bindType, bool declareOnly);
        /// <summary>
        /// Gets the field.
        /// </summary>
        public abstract void GetField(object container, object field,
            out object type, out string name, out int defaultValue);
        /// <summary>
        /// Compose type full name.
        /// </summary>
        public virtual string ComposeTypeFullName(DtdType type)
        {
            // Builds namespace.Outer+Name`N[[arg],[arg]],assembly and drops the namespace and its
            // dot when _nameSpace is empty. Example: namespace Game, name Item, assembly Core,
            // with no enclosing type and no generic arguments, gives Game.Item,Core. Generic
            // arguments recurse back through this virtual method, so an override also changes how
            // arguments are named.
            return
                (type._nameSpace.Length != 0 ? type._nameSpace + DtdBinder.NameSpaceSeparator : string.Empty)
                + GetEnclosingTypeNames(type) // 如果有外部类型，获取外部类型的名称，需要加上分割符 +
                + type._name + GetGenericName(type) + DtdBinder.GroupSeparator + type._assembly;
        }
        /// <summary>
        /// Calculate the name of the end part of the type name, mainly for Unity Editor
        /// </summary>
        public string GetEnclosingTypeNames(DtdType type)
        {
            // Recurses outward before appending, so the outermost type comes first and each level
            // is followed by +. Example: for Inner nested in Mid nested in Top, this returns
            // Top+Mid+, and ComposeTypeFullName then appends Inner.
            if (type._enclosingType != null)
                return GetEnclosingTypeNames(type._enclosingType) + type._enclosingType._name + DtdBinder.EnclosingSuffix;
            else
                return string.Empty;
        }
        /// <summary>
        /// Gets the name of the generic.
        /// </summary>
        public string GetGenericName(DtdType type)
        {
            // A type without generic arguments adds nothing, so its full name is just the name
            // plus the assembly.
            if (type._subTypes.Count == 0)
                return string.Empty;
            // The backtick and the argument count mark the arity, e.g. `2 for two arguments.
            string genericName = DtdBinder.GenericPrefix + type._subTypes.Count.ToString();
            genericName += DtdBinder.GroupPrefix;
            for (int i = 0; i < type._subTypes.Count; i++)
            {
                // Each argument gets its own brackets because its full name contains a comma
                // before its assembly, and the outer brackets group the whole list. Example: a
                // type Box with one argument Game.Item,Core produces `1[[Game.Item,Core]].
                genericName += DtdBinder.GroupPrefix + this.ComposeTypeFullName(type._subTypes[i]) + DtdBinder.GroupSuffix;
                // The separator goes only between arguments, never after the last one.
                if (i != type._subTypes.Count - 1)
                    genericName += DtdBinder.GroupSeparator;
            }
            genericName += DtdBinder.GroupSuffix;
            return genericName;
        }
        /// <summary>
        /// Create instance creator.
        /// </summary>
        public abstract DtdCreateInstance GetInstanceCreator(DtdType type);
        /// <summary>
        /// Determines whether this instance is is assignable from the specified bindHeritedType bindBaseType.
        /// </summary>
        public abstract bool IsIsAssignableFrom(object bindHeritedType, object bindBaseType);
        /// <summary>
        /// Get the bind type according to the full name.
        /// </summary>
        public abstract object GetBindTypeByFullName(DtdType type);
        /// <summary>
        /// Finds the type of the dtd.
        /// </summary>
        public DtdType FindDtdTypeByName(string bindName)
        {
            // Linear search on the exact _bindName. The first match wins, so a duplicate bind name
            // registered later is never found, and null means the name is not registered.
            for (int i = 0; i < this.Types.Count; i++)
            {
                DtdType type = this.Types[i];
                if (type._bindName == bindName)
                    return type;
            }
            return null;
        }
        /// <summary>
        /// Can customize how the field serializer is specified
        /// </summary>
        public abstract DtdReadField GetFieldReader();
        /// <summary>
        /// Gets the generic argument types of the bind type.
        /// </summary>
        public abstract List<object> GetSubTypes(object bindType);
        /// <summary>
        /// Gets the parent type of the bind type.
        /// </summary>
        public abstract object GetParentType(object bindType);
        /// <summary>
        /// Gets the interfaces of the bind type.
        /// </summary>
        public abstract List<object> GetInterfaces(object bindType);
        /// <summary>
        /// Gets the generic definition of the bind type.
        /// </summary>
        public abstract object GetGenericDefinition(object bindType);
        /// <summary>
        /// Gets the flags of the bind type.
        /// </summary>
        public abstract DtdTypeFlags GetFlags(object bindType);
        /// <summary>
        /// Splits the bind type into name, namespace, enclosing type and assembly.
        /// </summary>
        public abstract void DecomposeTypeName(object bindType, out string name, out string nameSpace, out object enclosingType, out string assembly);
        /// <summary>
        /// Can customize how the field writer is specified
        /// </summary>
        public abstract DtdWriteField GetFieldWriter();
        /// <summary>
        /// Gets or sets the default reference writer.
        /// </summary>
        public virtual DtdWriteInstance GetReferenceWriter(DtdType type)
        {
            // Iterative writing depends only on IterativeSerializationEnabled; the reader and
            // skipper below add a Serializer.Version condition.
            if (IterativeSerializationEnabled)
            {
                // Be sure not to have Object in the stack, otherwise Type will never be written
                if(IsObjectSystem(type))
                    return new DtdWriteInstance(this.RecursiveWriteReference);

                // WriteReference only writes the header and queues the instance; it does not write
                // the instance's fields.
                return new DtdWriteInstance(this.WriteReference);
            }
            else
                return new DtdWriteInstance(this.RecursiveWriteReference);
        }
        /// <summary>
        /// Gets or sets the default reference read.
        /// </summary>
        public virtual DtdReadInstance GetReferenceReader(DtdType type)
        {
            // The stack-based reader is used only when iteration is enabled and Serializer.Version
            // is at least 3; otherwise the recursive reader handles the whole instance inline.
            if (IterativeSerializationEnabled && Serializer.Version >= 3)
            {
                // Be sure not to have Object in the stack, otherwise Type will never be written
                if (IsObjectSystem(type))
                    return new DtdReadInstance(this.RecursiveReadReference);

                // ReadReference assigns the reference at once and leaves the instance's fields to
                // the entry it pushes onto ReadReferenceStack.
                return new DtdReadInstance(this.ReadReference);
            }
            else
                return new DtdReadInstance(this.RecursiveReadReference);
        }
        /// <summary>
        /// Gets or sets the default reference skiper.
        /// </summary>
        public virtual DtdSkipInstance GetReferenceSkiper(DtdType type)
        {
            // Must match the DtdWriteInstance
            if (IterativeSerializationEnabled && Serializer.Version >= 3)
            {
                // Be sure not to have Object in the stack, otherwise Type will never be written
                if (IsObjectSystem(type))
                    return new DtdSkipInstance(this.RecursiveSkipReference);

                // Chosen under the same conditions as GetReferenceReader, so a skipped reference
                // consumes the stream the same way a read one would.
                return new DtdSkipInstance(this.SkipReference);
            }
            else
                return new DtdSkipInstance(this.RecursiveSkipReference);
        }
        /// <summary>
        /// Finds the type.
        /// </summary>
        public DtdType FindType(object bindType)
        {
            // Returns the first registered DtdType for which IsIsAssignableFrom holds with
            // bindType on the derived side. Because the first match wins, the order of Types
            // decides between a base type and a more specific type registered later. Returns null
            // when nothing matches.
            for (int i = 0; i < this.Types.Count; i++)
            {
                DtdType type = this.Types[i];
                if (this.IsIsAssignableFrom(bindType, type._bindData))
                    return type;
            }
            return null;
        }
        /// <summary>
        /// Add a binding type
        /// </summary>
        public DtdType AddType(string bindName, Type type, DtdWriteInstance writer, DtdReadInstance reader, DtdSkipInstance skiper, DtdEqualsInstance equals = null)
        {
            // Registers a type with explicit writer, reader and skipper delegates. The bind name
            // also becomes the display name; nothing here checks for duplicates or sets _index.
            DtdType dti = new DtdType();
            dti._bindName = bindName;
            dti._name = bindName;
            dti._bindData = type;
            dti._writer = writer;
            dti._reader = reader;
            dti._skiper = skiper;
            dti._equals = equals;
            // Appended at the end, so FindDtdTypeByName and FindType reach it only after every
            // earlier registration.
            this.Types.Add(dti);
            return dti;
        }

        /// <summary>
        /// Before serialization, the type information shall be written first, then the serialization operation shall be performed
        /// </summary>
        public void WriteReference(DtdBinaryWriter stream, DtdType type, object data)
        {
            // Wire layout: an int type index, then, for non-null data, an int instance index and a
            // bool that is true only when the instance is new to this stream.
            int index;
            if (data != null)
            {
                // Detects whether to write the actual type of the target instance
                // Since the type is realized by the instance, the DtdType of the target instance is obtained here.
                // Writing this DtdType index is used to determine what type of instance is read during deserialization.
                DtdType t = this.Serializer.GetDtdType(this.GetInstanceType(data));
                // The index comes from the instance's runtime type, not the declared type passed
                // in, so the reader can recreate the actual subclass.
                index = t._index;
                stream.Write(index);

                int dataIndex;
                // Instance indexes are counted per DtdType: the first new instance of a type gets
                // 0 and the next one 1. A later reference to an instance already written finds its
                // index here and writes only that index and false.
                if (!t._instancesToIndex.TryGetValue(data, out dataIndex))
                {
                    // Taken before Add, so the index equals the slot the instance occupies in
                    // _instances.
                    dataIndex = t._instances.Count;
                    t._instances.Add(data);
                    t._instancesToIndex.Add(data, dataIndex);
                    // If it is a new instance just serialized, write the index first and then use the DtdType writer to write the instance data. 
                    stream.Write(dataIndex);

                    // Use writer to write entity data, because here is an iterative write,
                    // so the root reference type is not known, only this type of actual type is used.
                    // If there is a quote then enter the member, the member will use the writer corresponding to his type
                    // stream.Write(true);  Set 1 means that the instance just written is serialized.
                    stream.Write(true);
                    // Instead of calling t._writer here, the instance is queued on
                    // WriteReferenceStack together with its actual type, so its fields are not
                    // written inside this call and deep graphs do not deepen the call stack.
                    DtdWriteReferenceData dataToWrite;
                    dataToWrite.type = t;
                    dataToWrite.data = data;
                    WriteReferenceStack.Push(dataToWrite);
                }
                else
                {
                    // Written to the quoted character Key value in the entity list that has been serialized
                    stream.Write(dataIndex);
                    // Write data bit 0 to indicate that the entity has not been serialized
                    stream.Write(false);
                }
            }
            else
            {
                // write a null flag
                index = -1;
                // -1 is the null marker that every reader and skipper checks first; no instance
                // index or flag follows it.
                stream.Write(index);
            }
        }
        /// <summary>
        /// Serialize the reference type, recursively write, unreasonable design.
        /// </summary>
        public void RecursiveWriteReference(DtdBinaryWriter stream, DtdType type, object data)
        {
            // Same header as WriteReference, but the instance's fields are written inline, so the
            // nesting depth of the object graph becomes the recursion depth.
            int index;
            if (data != null)
            {
                // Detects whether to write the actual type of the target instance
                // Since the type is realized by the instance, the DtdType of the target instance is obtained here.
                // Writing this DtdType index is used to determine what type of instance is read during deserialization.
                DtdType t = this.Serializer.GetDtdType(this.GetInstanceType(data));
                index = t._index;
                stream.Write(index);

                int dataIndex;
                if (!t._instancesToIndex.TryGetValue(data, out dataIndex))
                {
                    dataIndex = t._instances.Count;
                    // Registered before t._writer runs, so a member pointing back to this object
                    // finds it in _instancesToIndex and writes only its index, which keeps a cycle
                    // from recursing endlessly.
                    t._instances.Add(data);
                    t._instancesToIndex.Add(data, dataIndex);
                    // If it is a new instance just serialized, write the index first and then use the DtdType writer to write the instance data. 
                    stream.Write(dataIndex);

                    // Use the writer to write the entity data. Because it is recursion, there is no need to write the type name. You can write all members of the entity directly.
                    // stream.Write(true);  Set 1 flag means that the real object is serialized.
                    stream.Write(true);
                    // Uses the writer of the actual type t rather than the declared type, so the
                    // subclass's fields are written.
                    t._writer(stream, t, data);
                }
                else
                {
                    // Written to the quoted character Key value in the entity list that has been serialized
                    stream.Write(dataIndex);
                    // Write data bit 0 to indicate that the entity has not been serialized
                    stream.Write(false);
                }
            }
            else
            {
                // write a null flag
                index = -1;
                stream.Write(index);
            }

        }
        /// <summary>
        /// Before deserialization, the type information is first read, and deserialization is performed after the creation instance
        /// </summary>
        public void RecursiveReadReference(DtdBinaryReader stream, DtdType type, ref object data)
        {
            // Reads the header written by either write variant: the type index, then, unless it is
            // -1, the instance index and the new-instance flag.
            int index = stream.ReadInt32();
            // First read the data type label to determine if it is empty
            if (index != -1)
            {
                // Non-empty then, first read the reference instance index
                int dataIndex = stream.ReadInt32();
                // Then read whether to perform the serialization action again
                bool readeFlag = stream.ReadBoolean();
                // The type index is looked up in the serializer's type cache, so it must refer to
                // the same type the writer indexed.
                DtdType t = this.Serializer._typesCache._types[index];
                if (readeFlag)
                {
                    // A null _bindData means the stored type has no runtime counterpart, so its
                    // data is skipped and the reference becomes null.
                    if (t._bindData != null)
                    {
                        // The caller reads the incoming data, which saves the time of creating new data.
                        object newdata = data;
                        // The caller's existing object is reused when its runtime type is
                        // assignable to the stored type; otherwise _instanceCreator makes a new
                        // one. Example: if a field already holds an instance derived from the
                        // stored type, that object is kept and refilled.
                        if (newdata == null || !this.IsIsAssignableFrom(this.GetInstanceType(newdata), t._bindData))
                            newdata = t._instanceCreator(t);
                        // cache references at the same time
                        t._instances[dataIndex] = newdata;
                        // The instance is stored in _instances before reading so that nested
                        // references back to it, which arrive with the flag false, resolve during
                        // the read. t._reader takes newdata by ref and may replace it, which is
                        // why it is stored a second time.
                        t._reader(stream, t, ref newdata);
                        // Store the data again to ensure that the referenced data is complete.
                        t._instances[dataIndex] = newdata;
                        // The instance stays in the cache either way but reaches the caller only
                        // if the stored type fits the declared type; otherwise the field gets null
                        // while the stream stays in step.
                        data = this.IsIsAssignableFrom(t._bindData, type._bindData) ? newdata : null;
                    }
                    else
                    {
                        data = null;
                        // The stored type's skiper still consumes the instance's fields, so the
                        // data that follows stays aligned.
                        t._skiper(stream, t);
                    }
                }
                // If not, it indicates that the entity must have been readed. Only the reference to the cache is required.
                else
                    data = t._bindData != null && this.IsIsAssignableFrom(t._bindData, type._bindData) ? t._instances[dataIndex] : null;
            }
            else
                data = null;
        }

        /// <summary>
        /// Skips the instance data with the skiper of the given type.
        ///</summary>
        private static void SkipReference(DtdBinaryReader stream, DtdType type, ref object data)
        {
            // Static overload with the read-delegate signature. It ignores data and only consumes
            // bytes through the type's skiper, so it can stand in as a reader for data that must
            // be discarded.
            type._skiper(stream, type);
        }
        /// <summary>
        /// Iterative counterpart of RecursiveReadReference: it reads the same header, resolves or
        /// creates the instance and assigns the reference at once, but pushes the instance's reader
        /// onto ReadReferenceStack instead of reading its fields now.
        /// </summary>
        public void ReadReference(DtdBinaryReader stream, DtdType type, ref object data)
        {
            int index = stream.ReadInt32();
            // First read the data type label to determine if it is empty
            if (index != -1)
            {
                // Non-empty then, first read the reference instance index
                int dataIndex = stream.ReadInt32();
                // Then read whether to perform the serialization action again
                bool readeFlag = stream.ReadBoolean();
                DtdType t = this.Serializer._typesCache._types[index];
                if (readeFlag)
                {
                    if (t._bindData != null)
                    {
                        // The caller reads the incoming data, which saves the time of creating new data.
                        object newdata = data;
                        // Same reuse rule as the recursive reader: the caller's object is kept if
                        // its runtime type is assignable to the stored type, otherwise a new one
                        // is created.
                        if (newdata == null || !this.IsIsAssignableFrom(this.GetInstanceType(newdata), t._bindData))
                            newdata = t._instanceCreator(t);
                        // Cache references at the same time, serializing them one by one
                        t._instances[dataIndex] = newdata;
                        // Assigned before any field is read, because the fields are filled later
                        // from the stack entry. The entry keeps newdata even when the caller
                        // receives null because of a type mismatch.
                        data = this.IsIsAssignableFrom(t._bindData, type._bindData) ? newdata : null;
                        DtdReadReferenceData dataToRead;
                        dataToRead.type = t;
                        dataToRead.data = newdata;
                        dataToRead.reader = t._reader;
                        // The stack is last-in, first-out, so the most recently found reference is
                        // the first entry popped.
                        ReadReferenceStack.Push(dataToRead);
                    }
                    else
                    {
                        data = null;
                        // Clear the deserialization method in the stack and tell it not to serialize
                        DtdReadReferenceData dataToRead;
                        dataToRead.type = t;
                        dataToRead.data = null;
                        // For a type with no runtime counterpart, the entry carries the static
                        // SkipReference, so its bytes are consumed with no object to fill.
                        dataToRead.reader = new DtdReadInstance(DtdBinder.SkipReference);
                        ReadReferenceStack.Push(dataToRead);
                    }
                }
                // If not, it indicates that the entity must have been readed. Only the reference to the cache is required.
                else
                    data = t._bindData != null && this.IsIsAssignableFrom(t._bindData, type._bindData) ? t._instances[dataIndex] : null;
            }
            else
                data = null;
        }

        /// <summary>
        /// Skip the reference type. The user checks how to skip.
        /// </summary>
        public void RecursiveSkipReference(DtdBinaryReader stream, DtdType type)
        {
            // Consumes a reference without creating anything; after -1 nothing more is read.
            int index = stream.ReadInt32();
            if (index != -1)
            {
                // Read only to move the stream past the instance index.
                int dataIndex = stream.ReadInt32();
                bool needRecovery = stream.ReadBoolean();
                // A false flag means the instance was written earlier and only its header is
                // present, so there is nothing more to skip.
                if (needRecovery)
                {
                    DtdType t = this.Serializer._typesCache._types[index];
                    // Uses the skiper of the stored type, not the declared one, because the stream
                    // holds the actual type's fields.
                    t._skiper(stream, t);
                }
            }
        }
        /// <summary>
        /// Skip the reference type. Because there is no way to determine the real type of a member, 
        /// I don't know if this is already serialized in a list. Since it cannot be determined, 
        /// it will automatically enable iterative skipping, which is a flawed design.
        /// </summary>
        public void SkipReference(DtdBinaryReader stream, DtdType type)
        {
            // Iterative skip. It reads the header like RecursiveSkipReference but, for a new
            // instance, pushes an entry onto ReadReferenceStack instead of consuming the fields
            // now.
            int index = stream.ReadInt32();
            if (index != -1)
            {
                int dataIndex = stream.ReadInt32();
                bool needRecovery = stream.ReadBoolean();
                if (needRecovery)
                {
                    DtdType t = this.Serializer._typesCache._types[index];
                    DtdReadReferenceData dataToRead;
                    dataToRead.type = t;

                    // Because the type of the member (FieldInfo) cannot be accurately known, 
                    // the runtime type judgment on the ReadReference is not added. 
                    // So here we must confirm and cache the data to prevent other members from being consumed by peers. 
                    // That is to say, the type of the member cannot be added at runtime, which leads to the imperfection of iterative mode.
                    if (t._bindData != null && this.IsIsAssignableFrom(t._bindData, type._bindData))
                    {
                        // Although the member is being skipped, a real instance is created and
                        // cached at dataIndex when the stored type fits the declared one. A later
                        // reference to it with the flag false then finds an object, and the pushed
                        // reader fills it.
                        object newdata = t._instanceCreator(t);
                        // Cache references at the same time, serializing them one by one
                        t._instances[dataIndex] = newdata;
                        dataToRead.data = newdata;
                        dataToRead.reader = t._reader;
                    }
                    else
                    {
                        // Discard data by adding an invalid reading process
                        dataToRead.data = null;
                        // Otherwise the entry's reader only consumes bytes, through the static
                        // SkipReference.
                        dataToRead.reader = new DtdReadInstance(DtdBinder.SkipReference);
                    }

                    // Pushed in both cases, so the fields written for this instance always have an
                    // entry that accounts for them.
                    ReadReferenceStack.Push(dataToRead);
                }
            }
        }

        //属性，字段序列化回调，一般用于检查纠正一些权限问题
        //如果绑定主机上的权限有问题，可以通过这里验证
        //Routines for checking Property and Field serialization and correcting some permission issues.
        /// <summary>
        ///If there is a problem with the permissions on the bind host, 
        ///you can verify it here
        /// </summary>
        public virtual bool GetFieldFormerlySerializedAs(object field, out string name)
        {
            // By default no former name is known: name is empty and the result is false. An
            // override returns true together with the alternate name.
            name = string.Empty;
            return false;
        }

        //变量，参数类型序列化回调，一般用于修正一些变量类型
        //例如远端最初按 List(object) 类型序列化，发送了子类，可以使用这个接口转为正确类型
        //有些权限问题需要 List<SubClass>，但被编译成了 List<object> 这个函数也用于修改这类问题
        //Modify the types that need to be serialized.
        //For example, the remote end is initially serialized using the List(object) type, 
        //sending subclasses, you can use this interface to convert the correct type
        //Some permissions issues require List<SubClass>, but compiled into List<object> 
        //this function is also used to modify this issue
        public virtual bool TryGetFieldFormerlyTypedAs(object field, out Type type)
        {
            // By default no replacement type is offered: type is null and the result is false.
            type = null;
            return false;
        }

        //生成读取类实例数据的委托，兼容绝大多数访问模式
        /// <summary>
        /// Compatible with most access modes, entrusted to read class instance data
        /// </summary>
        public virtual DtdReadInstance GetClassReader(DtdType type, bool hasParent)
        {
            // From Version 2 on, a type's own fields are read before its parent's; older streams
            // read the parent's first. This must mirror GetClassWriter under the same Version, or
            // fields would be read in the wrong order.
            if (this.Serializer.Version >= 2)
            {
                if (hasParent)
                    return new DtdReadInstance(DtdBinder.ReadClassParent);
                else
                    return new DtdReadInstance(DtdBinder.ReadClass);
            }
            else
            {
                // ReadClass serves both versions because a type without a parent has only one
                // field list.
                if (hasParent)
                    return new DtdReadInstance(DtdBinder.ReadClassParentOld);
                else
                    return new DtdReadInstance(DtdBinder.ReadClass);
            }
        }

        //生成写入类实例数据的委托，兼容绝大多数访问模式
        /// <summary>
        /// Compatible with most access modes, entrusted to write class instance data
        /// </summary>
        public virtual DtdWriteInstance GetClassWriter(DtdType type, bool hasParent)
        {
            // Mirrors GetClassReader: from Version 2 on, the derived class's fields are written
            // first and then each parent's; before that, the base-most class comes first.
            if (this.Serializer.Version >= 2)
            {
                if (hasParent)
                    return new DtdWriteInstance(DtdBinder.WriteClassParent);
                else
                    return new DtdWriteInstance(DtdBinder.WriteClass);
            }
            else
            {
                if (hasParent)
                    return new DtdWriteInstance(DtdBinder.WriteClassParentOld);
                else
                    return new DtdWriteInstance(DtdBinder.WriteClass);
            }
        }

        /// <summary>
        /// Get the serialized type of the current field, and then examine and skip it
        /// </summary>
        internal static void SkipField(DtdBinaryReader stream, DtdField field, ref object container)
        {
            // Hands the work to the _skiperReference of the field's type; container is never
            // touched.
            field._type._skiperReference(stream, field._type);
        }

        /// <summary>
        /// First parse the parent class, then its own class, and handle members in order (old version)
        /// The difference from the new mode is that the new mode uses tables to read
        /// </summary>
        private static void ReadClassParentOld(DtdBinaryReader stream, DtdType type, ref object data)
        {
            // The recursion reaches the root of the hierarchy first, so fields are read from the
            // base-most class down. Example: for C : B : A, A's fields are read, then B's, then
            // C's.
            if (type._parentType != null)
                ReadClassParentOld(stream, type._parentType, ref data);
            ReadClass(stream, type, ref data);
        }

        /// <summary>
        /// Parse the data type according to the existing fields in the class, and if there is a parent class
        /// first parse the parent class, then its own class,
        /// handle members in order (old mode, using table reading).
        /// </summary>
        protected static void ReadClass(DtdBinaryReader stream, DtdType type, ref object data)
        {
            // Reads each field in _fields order through that field's own reader, which gets the
            // container by ref; the order must equal the one the writer used.
            for (int i = 0, c = type._fields.Count; i < c; ++i)
            {
                DtdField field = type._fields[i];
                field._reader(stream, field, ref data);
            }
        }

        /// <summary>
        /// Parse the data type according to the existing fields in the class, 
        /// if there is a parent class, first parse the parent class,
        /// and then handle the members in order (the new mode uses the table reading).
        /// </summary>
        protected static void ReadClassParent(DtdBinaryReader stream, DtdType type, ref object data)
        {
            // Walks upward: own fields first, then each parent's, until the root. Example: for C :
            // B : A the order is C, B, A, the reverse of ReadClassParentOld.
            do
            {
                for (int i = 0, c = type._fields.Count; i < c; ++i)
                {
                    DtdField field = type._fields[i];
                    field._reader(stream, field, ref data);
                }
                type = type._parentType;
            } while (type != null);
        }

        /// <summary>
        /// First write its own class, and then write its parent class (old mode).
        ///  The difference from the new mode is that the new mode uses a table write.
        /// </summary>
        private static void WriteClassParentOld(DtdBinaryWriter stream, DtdType type, object data)
        {
            // Writes the base-most class first, matching ReadClassParentOld.
            if (type._parentType != null)
                WriteClassParentOld(stream, type._parentType, data);
            WriteClass(stream, type, data);
        }

        /// <summary>
        /// According to the existing fields in the class, write the data type. 
        /// If there is a parent class, first write its own class,
        /// then write the parent class (old mode, using table to write).
        /// </summary>
        protected static void WriteClass(DtdBinaryWriter stream, DtdType type, object data)
        {
            // Writes only this type's own fields in _fields order; parent fields are written only
            // by the Parent variants.
            for (int i = 0, c = type._fields.Count; i < c; ++i)
            {
                DtdField field = type._fields[i];
                field._writer(stream, field, data);
            }
        }

        /// <summary>
        /// According to the existing fields in the class, write the data type. 
        /// If there is a parent class, first write its own class,
        /// then write the parent class (new mode, using table to write).
        /// </summary>
        protected static void WriteClassParent(DtdBinaryWriter stream, DtdType type, object data)
        {
            // Own fields first, then each parent up to the root, matching ReadClassParent.
            do
            {
                for (int i = 0, c = type._fields.Count; i < c; i++)
                {
                    DtdField field = type._fields[i];
                    field._writer(stream, field, data);
                }
                type = type._parentType;
            } while (type != null);
        }

        /// <summary>
        /// Gets the generic name.
        /// </summary>
        public string GetGenericName(DtdType type, List<Type> subTypes)
        {
            // Returns an empty string when the type has no generic arguments or the supplied
            // runtime types differ in count from them, so the name then has no generic part.
            if (type._subTypes.Count == 0 || type.SubTypes.Count != subTypes.Count)
                return string.Empty;
            string genericName = DtdBinder.GenericPrefix + type._subTypes.Count.ToString();
            genericName += DtdBinder.GroupPrefix;
            for (int i = 0; i < subTypes.Count; i++)
            {
                // Each argument uses the runtime Type's FullName and the simple assembly name from
                // GetName().Name instead of the recursive ComposeTypeFullName. Example: a type
                // Game.Item in assembly Core yields [Game.Item,Core].
                genericName += DtdBinder.GroupPrefix + subTypes[i].FullName +
                DtdBinder.GroupSeparator + subTypes[i].Assembly.GetName().Name + DtdBinder.GroupSuffix;
                if (i != subTypes.Count - 1)
                    genericName += DtdBinder.GroupSeparator;
            }
            genericName += DtdBinder.GroupSuffix;
            return genericName;
        }
        /// <summary>
        /// Compose type full name.
        /// </summary>
        public virtual string ComposeTypeFullName(DtdType type, List<Type> subTypes)
        {
            // Same layout as the single-argument ComposeTypeFullName, but the generic part comes
            // from the given runtime types. When their count does not match, the name has no
            // generic part.
            return
                (type._nameSpace.Length != 0 ? type._nameSpace + DtdBinder.NameSpaceSeparator : string.Empty)
                + this.GetEnclosingTypeNames(type)
                + type._name + GetGenericName(type, subTypes) + DtdBinder.GroupSeparator + type._assembly;
        }
    }
}
