// Stand-in for Unity's Addressables package (UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation):
// not the package; where one asset of the stand-in registry is found: its primary key (its address) and type.
using System;
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string ProviderId { get; }
        IList<IResourceLocation> Dependencies { get; }
        bool HasDependencies { get; }
        object Data { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }

    public class ResourceLocationBase : IResourceLocation
    {
        private readonly List<IResourceLocation> _dependencies = new List<IResourceLocation>();

        /// <summary>
        /// Unlike the package, which throws on a null or empty name or id, this stub accepts any
        /// value.
        /// </summary>
        public ResourceLocationBase(string name, string id, string providerId, Type type)
        {
            PrimaryKey = name;
            InternalId = id;
            ProviderId = providerId;
            ResourceType = type;
        }

        public string InternalId { get; }
        public string ProviderId { get; }
        public IList<IResourceLocation> Dependencies => _dependencies;
        public bool HasDependencies => _dependencies.Count > 0;
        public object Data { get; set; }
        public string PrimaryKey { get; set; }
        public Type ResourceType { get; }

        public override string ToString() => InternalId;
    }
}
