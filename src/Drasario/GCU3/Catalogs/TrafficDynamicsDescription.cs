/*
 * Serialized physics setup for one kind of traffic vehicle: collider shape and size, dynamics
 * data, traffic dynamics data, a grazing trigger and linear motion parameters. It turns its data
 * into two blob assets, a DynamicsDataBlob and a TrafficDynamicsDataBlob, both keyed by the
 * description's UniqueId. It adds or removes them in a BlobAssetDatabase when asked through the
 * registrar methods. The utility methods build collider data for the vehicle body and for a larger
 * trigger around it, reading friction, restitution and collision-event settings from
 * TrafficDynamicsManager at call time.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.GCU3.Dynamics;
using Drasario.Physics;
using Drasario.Physics.Dynamics;
using Drasario.Serialization;
using Drasario.Vehicle;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;
using DynamicsData = Drasario.Physics.Dynamics.DynamicsData;

namespace Drasario.GCU3.Catalogs
{
    [Serializable]
    public sealed class TrafficDynamicsDescription : IDescription, IBlobifiableWithInfo<DynamicsDataBlob>, IBlobifiableWithInfo<TrafficDynamicsDataBlob>, IBlobAssetDatabaseRegistrarElement
    {
        //--------------------------------------------------------------------------------------------------------------
#region Attributes
        //--------------------------------------------------------------------------------------------------------------
        
        [DtdSerializeField]
        string _name = "To be rename";
        /// <summary>
        /// Shape of the solid body collider. CreateBaseColliderData always uses it, whatever
        /// dimensions are passed.
        /// </summary>
        [DtdSerializeField]
        BaseColliderType _colliderShape = BaseColliderType.Capsule;
        [DtdSerializeField]
        ColliderDimensionData _colliderDimensionData = new ColliderDimensionData();
        [DtdSerializeField]
        Vector3 _offsetToRemoveOnEachSideInMeters = Vector3.zero;
        /// <summary>
        /// Source of the DynamicsDataBlob.
        /// </summary>
        [DtdSerializeField]
        DynamicsData _dynamicsData = new DynamicsData();
        /// <summary>
        /// Source of the TrafficDynamicsDataBlob.
        /// </summary>
        [DtdSerializeField]
        TrafficDynamicsData _trafficDynamicsData = new TrafficDynamicsData();
        /// <summary>
        /// Shape of the grazing trigger volume, set independently of the body shape.
        /// ComputeGrazingTriggerColliderDimensionData takes the parent shape as a separate
        /// argument.
        /// </summary>
        [DtdSerializeField]
        BaseColliderType _grazingTriggerColliderShape = BaseColliderType.Cylinder;
        /// <summary>
        /// Margin per axis, added on both sides of the body to size the trigger. Its largest
        /// component is also added to the radius.
        /// </summary>
        [DtdSerializeField]
        Vector3 _extraDimensionForGrazingTrigger = new Vector3(0.2f, 0.2f, 0.2f);
        [DtdSerializeField]
        [FoldoutModule]
        LinearMotionParamsDataContainer _linearMotionParamsDataContainer = new LinearMotionParamsDataContainer();

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------------------------------------
#region Properties
        //--------------------------------------------------------------------------------------------------------------
        
        public string Name => _name;
        public BaseColliderType ColliderShape => _colliderShape;
        public ColliderDimensionData ColliderDimensionData => _colliderDimensionData;
        public Vector3 OffsetToRemoveOnEachSideInMeters => _offsetToRemoveOnEachSideInMeters;
        public DynamicsData DynamicsData => _dynamicsData;
        public TrafficDynamicsData TrafficDynamicsData => _trafficDynamicsData;
        public LinearMotionParamsDataContainer LinearMotionParamsDataContainer => _linearMotionParamsDataContainer;

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------------------------------------
#region IBlobifiableWithInfo<DynamicsDataBlob>
        //--------------------------------------------------------------------------------------------------------------

        BlobifiableInfo IBlobifiableWithInfo<DynamicsDataBlob>.GetBlobifiableInfo()
        {
            // Both blob types use the same int-cast UniqueId as key; they are told apart by their
            // blob type parameter.
            return BlobifiableInfo.CreateBlobifiableInfo<DynamicsDataBlob>((int)UniqueId, 0);
        }

        void IBlobifiableWithInfo<DynamicsDataBlob>.BuildBlob(ref BlobBuilder blobBuilder)
        {
            // ConstructRoot must come first, so the blob root exists before DynamicsData fills it
            // in place through the ref.
            ref DynamicsDataBlob blob = ref blobBuilder.ConstructRoot<DynamicsDataBlob>();
            
            _dynamicsData.BuildBlob(ref blob);
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------------------------------------
#region IBlobifiableWithInfo<TrafficDynamicsDataBlob>
        //--------------------------------------------------------------------------------------------------------------

        BlobifiableInfo IBlobifiableWithInfo<TrafficDynamicsDataBlob>.GetBlobifiableInfo()
        {
            // The two generic interfaces declare members with identical signatures, so each is
            // implemented explicitly. These members are only reachable through a cast to the
            // matching interface.
            return BlobifiableInfo.CreateBlobifiableInfo<TrafficDynamicsDataBlob>((int)UniqueId, 0);
        }

        void IBlobifiableWithInfo<TrafficDynamicsDataBlob>.BuildBlob(ref BlobBuilder blobBuilder)
        {
            // Same pattern as the DynamicsDataBlob build, filled from the traffic dynamics data.
            ref TrafficDynamicsDataBlob blob = ref blobBuilder.ConstructRoot<TrafficDynamicsDataBlob>();

            _trafficDynamicsData.BuildTrafficDynamicsDataBlob(ref blob);
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------------------------------------
#region IBlobAssetDatabaseRegistrarElement
        //--------------------------------------------------------------------------------------------------------------

        public void RegisterToDatabase(IBlobAssetDatabaseRegistrar registrar, BlobAssetDatabase blobAssetDatabase)
        {
            // Adds the DynamicsDataBlob first and the TrafficDynamicsDataBlob second;
            // UnregisterFromDatabase removes them in reverse order.
            BlobifiableHelpers.TryAdd<DynamicsDataBlob>(this, blobAssetDatabase);
            BlobifiableHelpers.TryAdd<TrafficDynamicsDataBlob>(this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(IBlobAssetDatabaseRegistrar registrar, BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryRemove<TrafficDynamicsDataBlob>(this, blobAssetDatabase);
            BlobifiableHelpers.TryRemove<DynamicsDataBlob>(this, blobAssetDatabase);
        }
        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    
        //--------------------------------------------------------------------------------------------------------------
#region Utilities
        //--------------------------------------------------------------------------------------------------------------

        public BaseColliderData CreateBaseColliderData(ColliderDimensionData colliderDimensionData = null)
        {
            // A null argument means the description's own dimensions; a non-null one replaces only
            // the size. The shape, the CollideRaiseCollisionEvents policy, the per-pair event
            // flag, and the friction and restitution combine modes and values come from this
            // description and TrafficDynamicsManager.Instance, which must exist when this is
            // called.
            return colliderDimensionData == null
                ? new BaseColliderData(_colliderShape, _colliderDimensionData, CollisionResponsePolicy.CollideRaiseCollisionEvents, TrafficDynamicsManager.Instance.IsCollisionEventPerEntityPairActivated, TrafficDynamicsManager.Instance.VehiclePhysicsFriction.CombineMode, TrafficDynamicsManager.Instance.VehiclePhysicsRestitution.CombineMode, TrafficDynamicsManager.Instance.VehiclePhysicsFriction.Value, TrafficDynamicsManager.Instance.VehiclePhysicsRestitution.Value)
                : new BaseColliderData(_colliderShape, colliderDimensionData, CollisionResponsePolicy.CollideRaiseCollisionEvents, TrafficDynamicsManager.Instance.IsCollisionEventPerEntityPairActivated, TrafficDynamicsManager.Instance.VehiclePhysicsFriction.CombineMode, TrafficDynamicsManager.Instance.VehiclePhysicsRestitution.CombineMode, TrafficDynamicsManager.Instance.VehiclePhysicsFriction.Value, TrafficDynamicsManager.Instance.VehiclePhysicsRestitution.Value);
        }

        public BaseColliderData CreateGrazingTriggerColliderData(ColliderDimensionData colliderDimensionData)
        {
            // RaiseTriggerEvents makes the volume report overlaps without a physical response, and
            // no friction or restitution values are passed for it.
            return new BaseColliderData(_grazingTriggerColliderShape, colliderDimensionData, CollisionResponsePolicy.RaiseTriggerEvents);
        }

        public ColliderDimensionData ComputeGrazingTriggerColliderDimensionData(BaseColliderType parentColliderType, ColliderDimensionData colliderDimensionData)
        {
            // For non-mesh shapes, each size grows by twice the margin on its axis and the radius
            // grows by the largest margin. Example: with the default margin of 0.2, width 1.8
            // becomes 2.2 and radius 0.5 becomes 0.7. Center offset, vertical offset, scale and
            // bevel ratio pass through unchanged.
            if (parentColliderType != BaseColliderType.Mesh)
            {
                return new ColliderDimensionData(colliderDimensionData.Radius + math.cmax(_extraDimensionForGrazingTrigger),
                                                 colliderDimensionData.Width + 2 * _extraDimensionForGrazingTrigger.x,
                                                 colliderDimensionData.Height + 2 * _extraDimensionForGrazingTrigger.y,
                                                 colliderDimensionData.Length + 2 * _extraDimensionForGrazingTrigger.z,
                                                 colliderDimensionData.CenterOffset, 
                                                 colliderDimensionData.VerticalOffsetToRemoveFromCollisionHeight,
                                                 colliderDimensionData.Scale, colliderDimensionData.BevelRatio);
            }
            
            // Mesh parents are sized from the mesh's local bounds, so the Mesh reference must be
            // set. Extents are half sizes, hence the doubling. Example: extents 0.9, 0.7, 2.2 with
            // margin 0.2 give width 2.2, height 1.8, length 4.8 and radius 2.4, centered on the
            // bounds center instead of the incoming offset. Scale passes through unapplied.
            Bounds bounds = colliderDimensionData.Mesh.bounds;

            return new ColliderDimensionData(math.cmax(bounds.extents) + math.cmax(_extraDimensionForGrazingTrigger),
                                             2 * (bounds.extents.x + _extraDimensionForGrazingTrigger.x),
                                             2 * (bounds.extents.y + _extraDimensionForGrazingTrigger.y),
                                             2 * (bounds.extents.z + _extraDimensionForGrazingTrigger.z), 
                                             bounds.center,
                                             colliderDimensionData.VerticalOffsetToRemoveFromCollisionHeight, 
                                             colliderDimensionData.Scale, 
                                             colliderDimensionData.BevelRatio);
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    }
}
