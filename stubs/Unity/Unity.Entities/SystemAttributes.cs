// Stand-in for Unity Entities (the system ordering and creation attributes): not the package; read by
// the default world to place systems in their groups and order them.
using System;

namespace Unity.Entities
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateInGroupAttribute : Attribute
    {
        public Type GroupType { get; }
        public bool OrderFirst { get; set; }
        public bool OrderLast { get; set; }
        /// <summary>
        /// A null group type is kept as given here, while the package's constructor throws
        /// ArgumentNullException.
        /// </summary>
        public UpdateInGroupAttribute(Type groupType) { GroupType = groupType; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateBeforeAttribute : Attribute
    {
        public Type SystemType { get; }
        /// <summary>
        /// As in UpdateInGroupAttribute, a null type is stored without the ArgumentNullException
        /// the package throws; the same holds for UpdateAfterAttribute.
        /// </summary>
        public UpdateBeforeAttribute(Type systemType) { SystemType = systemType; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateAfterAttribute : Attribute
    {
        public Type SystemType { get; }
        public UpdateAfterAttribute(Type systemType) { SystemType = systemType; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class CreateAfterAttribute : Attribute
    {
        public Type SystemType { get; }
        public CreateAfterAttribute(Type systemType) { SystemType = systemType; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class CreateBeforeAttribute : Attribute
    {
        public Type SystemType { get; }
        public CreateBeforeAttribute(Type systemType) { SystemType = systemType; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Assembly)]
    public sealed class DisableAutoCreationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class RequireMatchingQueriesForUpdateAttribute : Attribute { }

    [Flags]
    public enum WorldSystemFilterFlags : uint
    {
        Default = 1 << 0,
        Editor = 1 << 1,
        EntitySceneOptimizations = 1 << 2,
        ProcessAfterLoad = 1 << 3,
        BakingSystem = 1 << 4,
        Streaming = 1 << 5,
        ServerSimulation = 1 << 6,
        ClientSimulation = 1 << 7,
        ThinClientSimulation = 1 << 8,
        LocalSimulation = 1 << 9,
        Presentation = 1 << 10,
        All = ~0u,
    }

    [Flags]
    public enum WorldFlags : byte
    {
        None = 0,
        Live = 1,
        Editor = Live | 2,
        Game = Live | 4,
        Simulation = 1 << 3,
        Conversion = 1 << 4,
        Staging = 1 << 5,
        Shadow = 1 << 6,
        Streaming = 1 << 7,
        GameServer = Game | 8,
        GameClient = Game | 16,
        GameThinClient = Game | 32,
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class WorldSystemFilterAttribute : Attribute
    {
        public WorldSystemFilterFlags FilterFlags;
        public WorldSystemFilterFlags ChildDefaultFilterFlags;
        public WorldSystemFilterAttribute(WorldSystemFilterFlags flags, WorldSystemFilterFlags childDefaultFlags = WorldSystemFilterFlags.Default)
        {
            FilterFlags = flags;
            ChildDefaultFilterFlags = childDefaultFlags;
        }
    }
}
