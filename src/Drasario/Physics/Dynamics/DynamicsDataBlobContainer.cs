using Drasario.Physics.Collider;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// ECS component that attaches a DynamicsDataBlob to an entity through an immutable blob asset
    /// reference.
    /// </summary>
    public struct DynamicsDataBlobContainer : IComponentData
    {
        public BlobAssetReference<DynamicsDataBlob> BlobReference;
    }
}
