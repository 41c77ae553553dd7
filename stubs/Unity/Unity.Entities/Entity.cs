// Stand-in for Unity Entities (Unity.Entities.Entity and the component interfaces): not the package;
// a plain entity id (index + version) and the marker interfaces the game's components implement.
using System;

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>, IComparable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity e && this == e;
        /// <summary>
        /// The package hashes an entity by its Index alone; this stub also mixes in the Version, so
        /// hash values differ from the package's, though equal entities still hash alike.
        /// </summary>
        public override int GetHashCode() => Index * 397 ^ Version;
        public int CompareTo(Entity other) => Index != other.Index ? Index.CompareTo(other.Index) : Version.CompareTo(other.Version);
        public override string ToString() => this == Null ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    public interface IComponentData : IQueryTypeParameter { }
    public interface IBufferElementData { }
    public interface ISharedComponentData : IQueryTypeParameter { }
    public interface IEnableableComponent { }
    public interface IQueryTypeParameter { }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class InternalBufferCapacityAttribute : Attribute
    {
        public readonly int Capacity;
        public InternalBufferCapacityAttribute(int capacity) { Capacity = capacity; }
    }

    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class WriteGroupAttribute : Attribute
    {
        public Type TargetType;
        public WriteGroupAttribute(Type targetType) { TargetType = targetType; }
    }
}
