/*
 * Turns a scene object into carry-collider entity data tied to a chosen parent object. It supports
 * both the legacy Convert path and a Baker. Both compute this object's transform in the parent's
 * space and store its translation and rotation as offsets. When local rotation is enabled, both
 * also add a rotating component whose angular velocity is scaled by Constants.DegToRad. Only
 * Convert reparents the transform in the scene afterwards.
 */
using Drasario.Common;
using Drasario.DOTS;

using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;

using Collider = Unity.Physics.Collider;

namespace Drasario.Physics.Dynamics
{
	public class CarryColliderComponentDataAuthoring : MonoBehaviour, IConvertGameObjectToEntity
	{
		[SerializeField]
		private GameObject _parentGameObject = null;
		[SerializeField]
		private bool _hasLocalRotation = false;
		[SerializeField]
		private Vector3 _localAngularVelocityInDegps = Vector3.zero;
		[SerializeField]
		private bool _isPositionOffsetGlobal = false;

		/// <summary>
		/// This uses UnityEngine.Object equality, so a destroyed parent also counts as empty.
		/// </summary>
		public bool HasEmptyParentGameObject => _parentGameObject == null;


		public void Convert(Entity entity, EntityManager entityManager)
		{
			if (gameObject == null)
			{
				IDrasarioLogger.LogError<PhysicsRuntimeTags>($"Carry collider game object is null, therefore no entity will be created");
				return;
			}

			if (HasEmptyParentGameObject)
			{
				IDrasarioLogger.LogError<PhysicsRuntimeTags>($"No parent game object defined for carry collider {gameObject.name}, therefore no entity will be created");
				return;
			}

			// The parent's entity comes from its ConvertToEntity. If the parent has none, no
			// component is added, but the reparenting below still runs.
			ConvertToEntity parent = _parentGameObject.GetComponent<ConvertToEntity>();

			if (parent != null)
			{
				// The parent's worldToLocal times this object's localToWorld gives this object's
				// matrix in parent space, and m03, m13 and m23 are its translation column. For
				// example, with an unrotated, unscaled parent at (1,0,0) and this object at
				// (3,0,0), PlacementOffset is (2,0,0).
				Matrix4x4 localToParent = _parentGameObject.transform.worldToLocalMatrix.Multiply(transform.localToWorldMatrix);
				Entity parentEntity = parent.Entity;
				entityManager.AddComponentData(entity, new CarryColliderComponentData()
				{
					ParentEntity = parentEntity,
					PlacementOffset = new Vector3(localToParent.m03, localToParent.m13, localToParent.m23),
					RotationOffset = localToParent.GetRotation()
				});

				if (_hasLocalRotation)
				{
					// The local rotation always starts at identity. The inspector angle rates are
					// converted before storage.
					entityManager.AddComponentData(entity, new LocalRotatingCarryColliderComponentData() { LocalAngularVelocity = _localAngularVelocityInDegps * Constants.DegToRad, LocalRotation= quaternion.identity, IsPositionOffsetGlobal = _isPositionOffsetGlobal});
				}
			}

			// If the parent transform is this object's parent by IsParentOf, the object is moved
			// under the parent's own parent. As a result it no longer inherits the parent's
			// transform through the hierarchy.
			if (_parentGameObject.transform.IsParentOf(transform))
			{
				transform.SetParent(_parentGameObject.transform.parent);
			}
		}

		public class CarryColliderComponentDataBaker : Baker<CarryColliderComponentDataAuthoring>
		{
			public override void Bake(CarryColliderComponentDataAuthoring authoring)
			{
				if (authoring.HasEmptyParentGameObject)
				{
					IDrasarioLogger.LogError<PhysicsRuntimeTags>($"No parent game object defined, therefore no entity will be created");
					return;
				}

				// Both this entity and the parent entity are requested with Dynamic transform
				// usage. Because the parent is referenced, baking it is tied to this baker.
				Entity entity = GetEntity(TransformUsageFlags.Dynamic);
				Entity parentEntity = GetEntity(authoring._parentGameObject,TransformUsageFlags.Dynamic);
				// The offsets are taken from the authoring transforms at bake time. Unlike
				// Convert, this path does not reparent.
				Matrix4x4 localToParent = authoring._parentGameObject.transform.worldToLocalMatrix.Multiply(authoring.transform.localToWorldMatrix);

				AddComponent<CarryColliderComponentData>(entity, new CarryColliderComponentData()
				{
					ParentEntity = parentEntity,
					PlacementOffset = new Vector3(localToParent.m03, localToParent.m13, localToParent.m23),
					RotationOffset = localToParent.GetRotation()
				});

				if (authoring._hasLocalRotation)
				{
					AddComponent<LocalRotatingCarryColliderComponentData>(entity, new LocalRotatingCarryColliderComponentData() { LocalAngularVelocity = authoring._localAngularVelocityInDegps* Constants.DegToRad, LocalRotation= quaternion.identity, IsPositionOffsetGlobal = authoring._isPositionOffsetGlobal });
				}
			}
		}
	}
}
