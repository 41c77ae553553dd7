namespace Drasario.Common
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Maps binder type objects to VelravexType entries, numbered in the order they were first met.
    /// </summary>
    internal class VelravexTypeCache
    {
        internal Type _rootType;
        internal List<VelravexType> _types;
        internal Dictionary<object, VelravexType> _bindTypesToVelravexTypes;

        internal VelravexTypeCache()
        {
            this._types = new List<VelravexType>();
            this._bindTypesToVelravexTypes = new Dictionary<object, VelravexType>();
        }

        internal void ClearCache(in object rootObject)
        {
            // The cache is kept between calls for roots of the same type. A null or different root
            // clears it, and a null root also resets _rootType.
            if (rootObject == null || rootObject.GetType() != this._rootType)
            {
                this._types.Clear();
                this._bindTypesToVelravexTypes.Clear();
                this._rootType = rootObject?.GetType();
            }
        }

        internal VelravexType GetVelravexType(object bindType, VelravexBinder binder)
        {
            VelravexType velravexType = null;
            if (!this._bindTypesToVelravexTypes.TryGetValue(bindType, out velravexType))
            {
                velravexType = CreateVelravexType(bindType, binder);
            }
            return velravexType;
        }

        private VelravexType CreateVelravexType(object bindType, VelravexBinder binder)
        {
            VelravexType velravexType = new VelravexType();

            velravexType._bindData = bindType;
            velravexType._flags = binder.GetFlags(bindType);

            // Registered before related types are resolved, so a type that refers back to itself
            // through a parent, interface, sub type or field finds this partial entry instead of
            // recursing forever.
            this._bindTypesToVelravexTypes.Add(bindType, velravexType);
            // Indices follow depth-first first encounter, so a derived type can be numbered before
            // its parent.
            this.AddType(velravexType);

            if (velravexType.IsGeneric)
            {
                velravexType._genericDefinition = this.GetVelravexType(binder.GetGenericDefinition(bindType), binder);
            }

            object parent = binder.GetParentType(bindType);
            if (parent != null)
            {
                velravexType._parentType = this.GetVelravexType(parent, binder);
            }

            List<object> interfaces = binder.GetInterfaces(bindType);
            for (int i = 0; i < interfaces.Count; i++)
            {
                velravexType._interfaces.Add(this.GetVelravexType(interfaces[i], binder));
            }

            object parentType;
            binder.DecomposeTypeName(bindType, out velravexType._name, out velravexType._nameSpace, out parentType, out velravexType._assembly);
            velravexType._enclosingType = parentType != null ? this.GetVelravexType(parentType, binder) : null;

            List<object> subTypes = binder.GetSubTypes(bindType);
            for (int i = 0; i < subTypes.Count; i++)
            {
                VelravexType sub = this.GetVelravexType(subTypes[i], binder);
                velravexType._subTypes.Add(sub);
            }

            // Types the binder already knows supply their bind name and writer. Others use their
            // own name and a class writer, told whether a parent type exists.
            VelravexType binderType = binder.FindType(bindType);
            if (binderType != null)
            {
                velravexType._bindName = binderType._bindName;
                velravexType._writer = binderType._writer;
            }
            else
            {
                velravexType._bindName = velravexType._name;
                velravexType._writer = binder.GetClassWriter(velravexType, velravexType._parentType != null);
            }

            if (velravexType.IsReferencable)
                velravexType._writerReference = binder.GetReferenceWriter(velravexType);
            else
                velravexType._writerReference = velravexType._writer;

            List<object> fields = binder.GetFields(bindType, true);
            for (int i = 0; i < fields.Count; i++)
            {
                object fieldType;
                object fieldBindData = fields[i];
                VelravexField eField = new VelravexField();
                binder.GetField(bindType, fieldBindData, out fieldType, out eField._name, out eField._defaultValue);

                eField._bindData = fieldBindData;

                // Rejected fields are dropped and their types never enter the cache. Array fields
                // are logged but still kept.
                if (binder.IsSerializable(eField, false))
                {
                    eField._type = this.GetVelravexType(fieldType, binder);
                    if (eField._type.BindName == VelravexBinder.ArrayName)
                    {
                        VelravexTools.LogError("Velravex array not supported (parent = " + bindType + " field = " + eField.Name);
                    }
                    eField._writer = binder.GetFieldWriter();
                    velravexType._fields.Add(eField);
                }
            }

            // This and the next check only log. The type is still cached and returned.
            if (binderType == null && velravexType._fields.Count == 0 && !velravexType.IsInterface &&
                !velravexType.IsGenericParameter && velravexType.ParentType == null && !velravexType.IsGenericDefinition && !VelravexSerializer.IsSystem(velravexType) && velravexType.IsSerializable)
            {
                VelravexTools.LogError(
                    "Class " + velravexType._name + " (" + velravexType.TypeName + ")has no fields to serialize");
            }

            if (velravexType.ParentType != null && velravexType.ParentType.IsCollection)
            {
                VelravexTools.LogError("Class " + velravexType._name + " (" + velravexType.TypeName + "), it's forbidden to inherit the collections");
            }

            return velravexType;
        }
        private void AddType(VelravexType type)
        {
            type._index = _types.Count;
            _types.Add(type);
        }
    }
}
