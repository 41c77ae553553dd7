using System;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Class for wheels during edition mode and testing dynamical systems in runtime.
    /// For now we handle a single geometry entity in game runtime (to be changed with new collider system).
    /// </summary>

    public class WheelTransform
    {
        private const string STATOR_NAME = "Stator";
        private const string ROTOR_NAME = "Rotor";

        /// <summary>
        /// Passed into WheelComponentData so systems can tell this wheel apart from the others on
        /// the same vehicle.
        /// </summary>
        private int _wheelIdentifier = 0;
        private CarDynamics _carDynamics;
        private Entity _entityWheelECS;

        private float _groundClearance;

        private float3 _localBoundsCenter = float3.zero;

        // MonoBehaviour wheel related fields
        private Transform _transform;
        private Transform _hotspotTransform;
        private Transform _statorTransform;
        private Transform _rotorTransform;

        #region Properties

        // Geometry Entity Getters
        internal float GroundClearance => _groundClearance;
        internal float3 LocalBoundsCenter => _localBoundsCenter;
        internal Entity EntityWheelECS => _entityWheelECS;

        public Transform Transform => _transform;
        public Transform HotspotTransform => _hotspotTransform;

        public Transform StatorTransform => _statorTransform;
        public Transform RotorTransform => _rotorTransform;

        #endregion

        #region Methods

        internal WheelTransform(CarDynamics carDynamics, int wheelIdentifier)
        {
            _carDynamics = carDynamics;
            _wheelIdentifier = wheelIdentifier;
        }

        #region Lifecycle methods

        /// <summary>
        /// Create wheel entity game object (in runtime).
        /// </summary>
        internal void CreateEntityComponent(Entity dynamicsEntity, Vector3 parentPosition)
        {
            EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
            // The wheel entity is created already active; Activate and Deactivate only add or
            // remove ActivateTag later.
            _entityWheelECS = entityManager.CreateEntity();
            entityManager.AddComponentData(_entityWheelECS, new RaycastComponentData());
            // Each wheel gets its own shared worker index value, which puts wheels in separate
            // chunks.
            entityManager.AddSharedComponentManaged(_entityWheelECS, JobWorkerIndexComponent.CreateWithAutoIncrement());
            entityManager.AddComponentData(_entityWheelECS, new WheelComponentData(_wheelIdentifier, dynamicsEntity));
            entityManager.AddComponent<ActivateTag>(_entityWheelECS);
        }

        /// <summary>
        /// Activate wheel entity (in runtime).
        /// </summary>
        internal void Activate()
        {
            CommonDOTSManager.Instance.GetMainWorld().EntityManager.AddComponent<ActivateTag>(_entityWheelECS);
        }

        internal void Deactivate()
        {
            // Verify if the singleton instance or associated world is valid before proceeding with deactivation
            if (!CommonDOTSManager.HasInstance || CommonDOTSManager.Instance.GetMainWorld() == null)
                return;

            // Remove the "ActivateTag" component from entities in the main world
            // to deactivate the wheel in the simulation.
            CommonDOTSManager.Instance.GetMainWorld().EntityManager.RemoveComponent<ActivateTag>(_entityWheelECS);
        }

        internal void UpdateFromNative(in NativeWheel nativeWheel)
        {
            UpdateTransformComponentFromEntities(nativeWheel);
        }

        /// <summary>
        /// Stator position and rotation come first from the native wheel; the rotor only gets its
        /// spin rotation locally under the stator.
        /// </summary>
        internal void UpdateTransformComponentFromEntities(NativeWheel nativeWheel)
        {
            nativeWheel.ApplyOnTransform(_transform);

            _statorTransform.localPosition = (Vector3)nativeWheel.StatorLocalPosition;
            _statorTransform.localRotation = nativeWheel.StatorLocalRotation;

            _rotorTransform.localRotation = nativeWheel.RotorLocalRotation;
        }

        /// <summary>
        /// Initialize the relevant data for wheels
        /// </summary>
        internal void InitializeColliders(WheelHubMechanismData wheelHubMechanismData, Transform transform, Transform hotspotTransform)
        {
            // Storing the data
            _hotspotTransform = hotspotTransform;
            _transform = transform;

            // We get the ground clearance of the wheel
            _groundClearance = wheelHubMechanismData.Radius - hotspotTransform.localPosition.y;

            // Defining Stator and Rotor
            if (_transform != null)
            {
                // Stator and rotor are always non-null after this block when a transform is given,
                // so UpdateTransformComponentFromEntities can write to them.
                _statorTransform = _transform.FindChildRecursively(STATOR_NAME, true);
                if (_statorTransform == null)
                {
                    // Create the stator gameObject if it doesn't exist
                    GameObject statorGameObject = new GameObject(STATOR_NAME);
                    statorGameObject.transform.SetParent(_transform);
                    _statorTransform = statorGameObject.transform;
                }

                // The rotor is looked up only among the stator's children, matching the parenting
                // used when it is created.
                _rotorTransform = _statorTransform.FindChild(ROTOR_NAME, true);
                if (_rotorTransform == null)
                {
                    // Create the rotor gameObject if it doesn't exist
                    GameObject rotorGameObject = new GameObject(ROTOR_NAME);
                    rotorGameObject.transform.SetParent(_statorTransform);
                    _rotorTransform = rotorGameObject.transform;
                }
            }
            else
            {
                _statorTransform = null;
                _rotorTransform = null;
            }

            // Use the bounds of the "RES" rotor mesh renderers found under the wheel.
            
            MeshRenderer[] renderers = _transform != null ? _transform.gameObject.GetComponentsInChildren<MeshRenderer>(true) : Array.Empty<MeshRenderer>();
            
            // A default Bounds starts at the origin with zero size, so encapsulating also pulls in
            // the local origin.
            Bounds bounds = new Bounds();
            bool foundMesh = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer meshRenderer = renderers[i];
                // Only renderers whose name holds both "Rotor" and "RES" are counted; other wheel
                // meshes do not change the bounds.
                if (meshRenderer.name.Contains(ROTOR_NAME) && meshRenderer.name.Contains("RES"))
                {
                    bounds.Encapsulate(_transform.GetLocalBounds(meshRenderer.bounds));
                    foundMesh = true;
                }
            }

            if (!foundMesh)
            {
                IDrasarioLogger.LogWarning<VehicleRuntimeTags.WheelTransform>($"No bounds found for the wheel, it will take default bounds");
                // we take default bounds from the wheel radius
                float diameter = Mathf.Max(0.2f, wheelHubMechanismData.Radius / 0.99f);
                bounds.extents = new Vector3(0.2f, diameter, diameter);
            }

            _localBoundsCenter = bounds.center;
            // Width and radius in the mechanism data are rewritten from the measured or default
            // bounds, so the radius used above may change.
            wheelHubMechanismData.UpdateWidth(bounds);
            wheelHubMechanismData.UpdateRadius(bounds);
        }

        internal void Destroy()
        {
            // Uses the default injection world here while creation used the manager's main world;
            // nothing is destroyed if that world is gone.
            if (World.DefaultGameObjectInjectionWorld != null)
            {
                EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

                if (_entityWheelECS != Entity.Null)
                {
                    entityManager.DestroyEntity(_entityWheelECS);
                    // Cleared so a second Destroy does not try to destroy the same entity again.
                    _entityWheelECS = Entity.Null;
                }
            }
        }

        #endregion

        #endregion
    }
}
