using System;
using System.Runtime.CompilerServices;
using Unity.Entities;
using Unity.Mathematics;
using Object = UnityEngine.Object;

namespace Unity.Physics.Authoring
{
    public struct PhysicsPostProcessData : IComponentData
    {
        /// <summary>
        /// This is a snapshot, so later transform changes are not reflected here.
        /// </summary>
        public float4x4 LocalToWorldMatrix; // world transform at the time of conversion

        public float3 LossyScale; // lossy scale of the transform
    }
}
