// Stand-in for Unity Entities (Unity.Entities.TypeManager, TypeIndex, ComponentType): not the package;
// a registry that numbers each component type the first time it is seen.
using System;
using System.Collections.Generic;

namespace Unity.Entities
{
    public struct TypeIndex : IEquatable<TypeIndex>, IComparable<TypeIndex>
    {
        /// <summary>
        /// Value here is only the order in which the type was first registered, starting at 1, with
        /// no flag bits in it; IsEnableable, IsSharedComponentType and IsZeroSized each look the
        /// type up in the registry instead. In Unity, the TypeIndex value also carries such flags
        /// in its high bits.
        /// </summary>
        public int Value;
        public static TypeIndex Null => default;
        public int Index => Value;
        public bool IsEnableable => TypeManager.GetInfo(this).IsEnableable;
        public bool IsSharedComponentType => TypeManager.GetInfo(this).Kind == TypeManager.TypeCategory.ISharedComponentData;
        public bool IsZeroSized => TypeManager.GetInfo(this).IsZeroSized;
        public bool Equals(TypeIndex other) => Value == other.Value;
        public override bool Equals(object obj) => obj is TypeIndex t && t.Value == Value;
        public override int GetHashCode() => Value;
        public int CompareTo(TypeIndex other) => Value.CompareTo(other.Value);
        public static bool operator ==(TypeIndex a, TypeIndex b) => a.Value == b.Value;
        public static bool operator !=(TypeIndex a, TypeIndex b) => a.Value != b.Value;
        public static bool operator <(TypeIndex a, TypeIndex b) => a.Value < b.Value;
        public static bool operator >(TypeIndex a, TypeIndex b) => a.Value > b.Value;
        public static implicit operator int(TypeIndex t) => t.Value;
        public override string ToString() => Value == 0 ? "TypeIndex.Null" : TypeManager.GetType(this).Name;
    }

    public static class TypeManager
    {
        public enum TypeCategory { ComponentData, BufferData, ISharedComponentData, EntityData, UnityEngineObject }

        internal sealed class Info
        {
            public TypeIndex Index;
            public Type Type;
            public TypeCategory Kind;
            public bool IsEnableable;
            public bool IsZeroSized;
            public bool IsManagedClass;
            public Type ElementType; // buffers: the element type
        }

        static readonly object s_Lock = new object();
        static readonly Dictionary<Type, Info> s_ByType = new Dictionary<Type, Info>();
        static readonly List<Info> s_ByIndex = new List<Info> { null };

        /// <summary>
        /// A type is numbered the first time it is asked for, so indices follow call order, and any
        /// Type gets one, even one that is no component. Unity registers component types when
        /// TypeManager initializes and throws for a type it does not know.
        /// </summary>
        internal static Info GetInfo(Type type)
        {
            lock (s_Lock)
            {
                if (s_ByType.TryGetValue(type, out var info)) return info;
                info = new Info { Type = type, Index = new TypeIndex { Value = s_ByIndex.Count } };
                if (typeof(IBufferElementData).IsAssignableFrom(type)) { info.Kind = TypeCategory.BufferData; info.ElementType = type; }
                else if (typeof(ISharedComponentData).IsAssignableFrom(type)) info.Kind = TypeCategory.ISharedComponentData;
                else if (type == typeof(Entity)) info.Kind = TypeCategory.EntityData;
                else if (typeof(UnityEngine.Object).IsAssignableFrom(type)) info.Kind = TypeCategory.UnityEngineObject;
                else info.Kind = TypeCategory.ComponentData;
                info.IsEnableable = typeof(IEnableableComponent).IsAssignableFrom(type);
                info.IsManagedClass = !type.IsValueType;
                info.IsZeroSized = type.IsValueType && info.Kind == TypeCategory.ComponentData &&
                                   type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Length == 0;
                s_ByType.Add(type, info);
                s_ByIndex.Add(info);
                return info;
            }
        }

        internal static Info GetInfo(TypeIndex index)
        {
            lock (s_Lock) return s_ByIndex[index.Value];
        }

        public static TypeIndex GetTypeIndex<T>() => TypeIndexOf<T>.Value;
        public static TypeIndex GetTypeIndex(Type type) => GetInfo(type).Index;
        public static Type GetType(TypeIndex typeIndex) => GetInfo(typeIndex)?.Type;
        public static bool IsEnableable(TypeIndex typeIndex) => GetInfo(typeIndex).IsEnableable;
        public static bool IsSharedComponentType(TypeIndex typeIndex) => typeIndex.IsSharedComponentType;

        internal static class TypeIndexOf<T>
        {
            public static readonly TypeIndex Value = GetInfo(typeof(T)).Index;
        }
    }

    public struct ComponentType : IEquatable<ComponentType>
    {
        public enum AccessMode { ReadWrite, ReadOnly, Exclude }

        public TypeIndex TypeIndex;
        public AccessMode AccessModeType;

        public ComponentType(Type type, AccessMode accessModeType = AccessMode.ReadWrite)
        {
            TypeIndex = TypeManager.GetTypeIndex(type);
            AccessModeType = accessModeType;
        }

        public static ComponentType ReadWrite<T>() => new ComponentType { TypeIndex = TypeManager.GetTypeIndex<T>(), AccessModeType = AccessMode.ReadWrite };
        public static ComponentType ReadOnly<T>() => new ComponentType { TypeIndex = TypeManager.GetTypeIndex<T>(), AccessModeType = AccessMode.ReadOnly };
        public static ComponentType Exclude<T>() => new ComponentType { TypeIndex = TypeManager.GetTypeIndex<T>(), AccessModeType = AccessMode.Exclude };
        public static ComponentType ReadWrite(Type type) => new ComponentType(type, AccessMode.ReadWrite);
        public static ComponentType ReadOnly(Type type) => new ComponentType(type, AccessMode.ReadOnly);
        public static ComponentType Exclude(Type type) => new ComponentType(type, AccessMode.Exclude);
        public static ComponentType ReadWrite(TypeIndex typeIndex) => new ComponentType { TypeIndex = typeIndex };
        public static ComponentType ReadOnly(TypeIndex typeIndex) => new ComponentType { TypeIndex = typeIndex, AccessModeType = AccessMode.ReadOnly };

        public static implicit operator ComponentType(Type type) => new ComponentType(type);

        public bool IsEnableable => TypeIndex.IsEnableable;
        public bool IsZeroSized => TypeIndex.IsZeroSized;

        public bool Equals(ComponentType other) => TypeIndex == other.TypeIndex && AccessModeType == other.AccessModeType;
        public override bool Equals(object obj) => obj is ComponentType c && Equals(c);
        public override int GetHashCode() => TypeIndex.Value * 5 + (int)AccessModeType;
        public static bool operator ==(ComponentType a, ComponentType b) => a.Equals(b);
        public static bool operator !=(ComponentType a, ComponentType b) => !a.Equals(b);
        public override string ToString() => $"{TypeManager.GetType(TypeIndex)?.Name} [{AccessModeType}]";
    }

    public struct ComponentTypeSet
    {
        internal readonly ComponentType[] Types;
        public ComponentTypeSet(params ComponentType[] types) { Types = types ?? Array.Empty<ComponentType>(); }
        public ComponentTypeSet(ComponentType a) : this(new[] { a }) { }
        public ComponentTypeSet(ComponentType a, ComponentType b) : this(new[] { a, b }) { }
        public ComponentTypeSet(ComponentType a, ComponentType b, ComponentType c) : this(new[] { a, b, c }) { }
        public int Length => Types?.Length ?? 0;
    }
}
