/*
 * Builds descriptors (DtdType) for a binder's type objects and caches each by that object, so
 * every type is described once per cache lifetime. GetDtdType returns the cached entry or calls
 * CreateDtdType, which registers the new entry first and then recurses into its generic
 * definition, parent, interfaces, enclosing type, subtypes and field types. ClearCache keeps the
 * entries while successive roots share one type and empties them otherwise.
 */
namespace Drasario.Common
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Maps binder type objects to DtdType entries, numbered in the order they were first met.
    /// </summary>
    internal class DtdTypeCache
    {
        internal Type _rootType;
        internal List<DtdType> _types;
        /// <summary>
        /// Keyed by the binder's own type object, so that object's equality decides whether an
        /// entry is reused.
        /// </summary>
        internal Dictionary<object, DtdType> _bindTypesToDtdTypes;

        internal DtdTypeCache()
        {
            this._types = new List<DtdType>();
            this._bindTypesToDtdTypes = new Dictionary<object, DtdType>();
        }

        /// <summary>
        /// Example: two calls with roots of the same type keep every entry and index; a root of
        /// another type, or null, clears both collections, and a null root leaves _rootType null.
        /// </summary>
        internal void ClearCache(in object rootObject)
        {
            if (rootObject == null || rootObject.GetType() != this._rootType)
            {
                this._types.Clear();
                this._bindTypesToDtdTypes.Clear();
                this._rootType = rootObject?.GetType();
            }
        }

        internal DtdType GetDtdType(object bindType, DtdBinder binder)
        {
            DtdType dtdType = null;
            if (!this._bindTypesToDtdTypes.TryGetValue(bindType, out dtdType))
            {
                dtdType = CreateDtdType(bindType, binder);
            }
            return dtdType;
        }

        private DtdType CreateDtdType(object bindType, DtdBinder binder)
        {
            DtdType dtdType = new DtdType();

            dtdType._bindData = bindType;
            dtdType._flags = binder.GetFlags(bindType);

            // Registering before the recursive calls lets a type that reaches itself again, such
            // as through a field of its own type, get this entry; registering after them would
            // make the inner call add the key first and this Add throw.
            this._bindTypesToDtdTypes.Add(bindType, dtdType);
            this.AddType(dtdType);

            if (dtdType.IsGeneric)
            {
                dtdType._genericDefinition = this.GetDtdType(binder.GetGenericDefinition(bindType), binder);
            }

            object parent = binder.GetParentType(bindType);
            if (parent != null)
            {
                dtdType._parentType = this.GetDtdType(parent, binder);
            }

            List<object> interfaces = binder.GetInterfaces(bindType);
            for (int i = 0; i < interfaces.Count; i++)
            {
                dtdType._interfaces.Add(this.GetDtdType(interfaces[i], binder));
            }

            object parentType;
            binder.DecomposeTypeName(bindType, out dtdType._name, out dtdType._nameSpace, out parentType, out dtdType._assembly);
            dtdType._enclosingType = parentType != null ? this.GetDtdType(parentType, binder) : null;

            List<object> subTypes = binder.GetSubTypes(bindType);
            for (int i = 0; i < subTypes.Count; i++)
            {
                DtdType sub = this.GetDtdType(subTypes[i], binder);
                dtdType._subTypes.Add(sub);
            }

            // A type the binder already knows gives its bind name and writer; any other uses its
            // plain name and a class writer told whether a parent type exists.
            DtdType binderType = binder.FindType(bindType);
            if (binderType != null)
            {
                dtdType._bindName = binderType._bindName;
                dtdType._writer = binderType._writer;
            }
            else
            {
                dtdType._bindName = dtdType._name;
                dtdType._writer = binder.GetClassWriter(dtdType, dtdType._parentType != null);
            }

            // Only referencable types get a separate reference writer; the others reuse the value
            // writer for both.
            if (dtdType.IsReferencable)
                dtdType._writerReference = binder.GetReferenceWriter(dtdType);
            else
                dtdType._writerReference = dtdType._writer;

            List<object> fields = binder.GetFields(bindType, true);
            for (int i = 0; i < fields.Count; i++)
            {
                object fieldType;
                object fieldBindData = fields[i];
                DtdField eField = new DtdField();
                binder.GetField(bindType, fieldBindData, out fieldType, out eField._name, out eField._defaultValue);

                eField._bindData = fieldBindData;

                // Fields the binder rejects are dropped; an array field is logged but still added.
                if (binder.IsSerializable(eField, false))
                {
                    eField._type = this.GetDtdType(fieldType, binder);
                    if (eField._type.BindName == DtdBinder.ArrayName)
                    {
                        DtdTools.LogError("Dtd array not supported (parent = " + bindType + " field = " + eField.Name);
                    }
                    eField._writer = binder.GetFieldWriter();
                    dtdType._fields.Add(eField);
                }
            }

            // Warns only for a serializable, non-system class the binder does not know that has no
            // fields, parent, interface or generic role.
            if (binderType == null && dtdType._fields.Count == 0 && !dtdType.IsInterface &&
                !dtdType.IsGenericParameter && dtdType.ParentType == null && !dtdType.IsGenericDefinition && !DtdSerializer.IsSystem(dtdType) && dtdType.IsSerializable)
            {
                DtdTools.LogError(
                    "Class " + dtdType._name + " (" + dtdType.TypeName + ")has no fields to serialize");
            }

            // Inheriting a collection is logged, but the entry is still returned and cached.
            if (dtdType.ParentType != null && dtdType.ParentType.IsCollection)
            {
                DtdTools.LogError("Class " + dtdType._name + " (" + dtdType.TypeName + "), it's forbidden to inherit the collections");
            }

            return dtdType;
        }
        private void AddType(DtdType type)
        {
            // The index is the position in _types, counted from 0 in first-met order and restarted
            // when ClearCache empties the list.
            type._index = _types.Count;
            _types.Add(type);
        }
    }
}
