using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Dynamics;
using Drasario.Physics.Dynamics;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Actor
{
    using Vehicle = Drasario.GCU3.GCU3Tags.Vehicle;
    /// <summary>
    /// Traffic actor module taking care of <see cref="TrafficDynamics"/>.
    ///     Creation, initialization and modifications on it.
    ///     Will not be in sync with the actions performed through the Raycast Vehicle and Wheels (Rigidbodies & Colliders).
    /// </summary>
    public class TrafficActorDynamicsModule : IActorModule, IDeletable
    {
        #region Fields
        // Dynamics
        private TrafficDynamics _trafficDynamics;

        // Actor side specifics
        private TrafficActor _trafficActor;

        // Modifiers handling            
        private bool _isRegisteredToRaceModule;
        #endregion

        #region Properties
        /// <summary>
        /// Inform if <see cref="TrafficDynamics"/> game object has already been created.
        /// </summary>
        public bool HasTrafficDynamics => _trafficDynamics != null;
        /// <summary>
        /// <see cref="TrafficActorDynamicsModule"/> <see cref="TrafficDynamics"/> game object reference.
        /// </summary>
        public TrafficDynamics TrafficDynamics { get { return _trafficDynamics; } protected set { _trafficDynamics = value; } }
        /// <summary>
        /// Inform if vehicle has already been created or no longer destroyed.
        /// </summary>
        public bool HasDynamics => _trafficDynamics != null; 
        #endregion

        #region IDeletable implementation
        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="trafficActor"><see cref="TrafficActor"/> holding this module instance.</param>
        public TrafficActorDynamicsModule(TrafficActor trafficActor)
        {
            // The actor reference must be set first because TryCreateRequiredComponents reads it
            // to find or add the TrafficDynamics component.
            _trafficActor = trafficActor;

            // Warning: It should always be able to create the right components,
            //      So we do not make any association on default parameters yet.
            TryCreateRequiredComponents();

            // Assign the component now that it is guaranteed to exist.
            TrafficDynamics = _trafficActor.GetComponent<TrafficDynamics>();
        }

        /// <summary>
        /// Activate this module. 
        /// </summary>
        public void Activate()
        {
            TrafficDynamics.Activate();
        }

        /// <summary>
        /// Deactivate this module. 
        /// </summary>
        public void Deactivate()
        {
            TrafficDynamics.Deactivate();
        }

        /// <summary>
        /// This module has to be deleted by its owner.
        /// </summary>
        public void Delete()
        {
            // We do not delete traffic dynamics here has it's handled by a pool.
            UnregisterToCollisionEvent(HandleDynamicsCollisionEvent);

            _trafficActor = null;
        }
        #endregion

        #region IActorModule implementation
        /// <summary>
        /// Called when another module implementing the same interface has been added.
        /// </summary>
        /// <param name="addedModule">New module added.</param>
        public void OnModuleAdded(IActorModule addedModule)
        {
        }

        /// <summary>
        /// Called when the main module is added to a <see cref="Actor"/>.
        /// </summary>
        public void OnModuleAttached()
        {
        }

        /// <summary>
        /// Called when the main module is removed from the <see cref="Actor"/>.
        /// </summary>
        public void OnModuleDetached()
        {
        }

        /// <summary>
        /// Called when another module implementing the same interface has been removed.
        /// </summary>
        /// <param name="removedModule">Module to remove.</param>
        public void OnModuleRemoved(IActorModule removedModule)
        {

        }
        #endregion

        #region Constructor & Destructor
        /// <summary>
        /// Initialize the <see cref="TrafficDynamics"/> component,
        ///     computing its collider from the traffic actor body mesh renderers when possible.
        /// </summary>
        /// <param name="trafficActor">This <see cref="TrafficActor"/>.</param>
        /// <param name="trafficActorDynamicsInitializationParameters">
        ///     The packaging of all optional parameters for all <see cref="TrafficActorDynamicsModule"/> construction.
        /// </param>
        public IEnumerator InitializeDynamicsComponentCoroutine(TrafficActor trafficActor, TrafficActorDynamicsInitializationParameters trafficActorDynamicsInitializationParameters)
        {
            // Create collider data species to initialize the TrafficDynamics.
            TrafficDynamicsDescription trafficDynamicsDescription = trafficActor.VehicleModel.GetPhysicsDescription() as TrafficDynamicsDescription;

            // The Traffic Dynamics will be initialized after the last frame of a scene. We need to temporarily update the world position
            //     and world rotation of traffic actor both at zero to correctly compute the bounding box that encapsulate all mesh renderer we want.

            // Update the traffic actor transform.
            var savedPosition = trafficActor.transform.position;
            // Bounds are read from renderers in world space, so the actor is moved to the origin
            // with no rotation while they are measured; the saved values are restored once the
            // collider data is built.
            var savedRotation = trafficActor.transform.rotation;
            trafficActor.transform.position = Vector3.zero;
            trafficActor.transform.rotation = Quaternion.identity;

            ColliderDimensionData colliderDimensionData = trafficDynamicsDescription.ColliderDimensionData;

            // With no collider shape the description's own ColliderDimensionData is kept
            // unchanged, and the same applies when no bounds can be computed.
            if (trafficDynamicsDescription.ColliderShape != BaseColliderType.None)
            {
                // The bounds are read from the _trafficActor field rather than the trafficActor
                // parameter, so both must refer to the same actor for the zeroed transform to
                // apply.
                if (TryGetEncapsulatingBounds(_trafficActor.transform,
                        trafficActorDynamicsInitializationParameters.LocalBoundsInitialized, trafficActorDynamicsInitializationParameters.LocalBounds,
                        out Bounds localBounds))
                {
                    // The offset is taken off the extents, so it shrinks each side by that amount:
                    // a 4.5 m long body with an offset of 0.1 m on z gives a 4.3 m box.
                    localBounds.extents -= trafficDynamicsDescription.OffsetToRemoveOnEachSideInMeters;
                    colliderDimensionData = ComputeColliderDimensionDataFromBounds(trafficDynamicsDescription, localBounds);
                }
            }

            // Create the collider data from the traffic description dimension data.
            BaseColliderData colliderData = trafficDynamicsDescription.CreateBaseColliderData(colliderDimensionData);

            // Restore the transform after computing the encapsulating bound.
            trafficActor.transform.position = savedPosition;
            trafficActor.transform.rotation = savedRotation;

            // Initialize the components on it.
            TrafficDynamics.InstantiateComponents(trafficDynamicsDescription, colliderData, 0f, 0f);

            // Subscribed only after the components exist; Delete unsubscribes the same handler, so
            // each initialization should be paired with one Delete.
            RegisterToCollisionEvent(HandleDynamicsCollisionEvent);

            OnDynamicsInitialized();

            yield break;
        }
        #endregion

        #region Collision Handle
        /// <summary>
        /// Subscribe to the collision event.
        /// </summary>
        /// <param name="eventHandler">Collision event handler to subscribe.</param>
        public void RegisterToCollisionEvent(Action<CollisionEventArgs> eventHandler)
        {
            if (TrafficDynamics != null)
            {
                TrafficDynamics.CollisionEventHandler += eventHandler;
            }
        }

        /// <summary>
        /// Unsubscribe from the collision event.
        /// </summary>
        /// <param name="eventHandler">Collision event handler to unsubscribe.</param>
        public void UnregisterToCollisionEvent(Action<CollisionEventArgs> eventHandler)
        {
            if (TrafficDynamics != null)
            {
                TrafficDynamics.CollisionEventHandler -= eventHandler;
            }
        }

        /// <summary>
        /// Handle a collision reported by the <see cref="TrafficDynamics"/>.
        /// </summary>
        /// <param name="collisionEventArgs">Collision data.</param>
        protected void HandleDynamicsCollisionEvent(CollisionEventArgs collisionEventArgs)
        {            
        }
        #endregion

        #region Event listeners
        /// <summary>
        /// Event triggered when vehicle is placed on track for the first time.
        ///     Meaning dynamics has been initialized.
        /// </summary>
        private void OnDynamicsInitialized()
        {
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Try to add missing required components.
        ///     For now we do not instantiate the component after the scene we need it in is gone.
        /// </summary>
        private void TryCreateRequiredComponents()
        {
            // TrafficDynamics is saved before the new component is created because TryCreateRequiredComponents is called
            // before _trafficDynamics is set in constructor telling it is already exists to avoid exception when creating it
            TrafficDynamics = _trafficActor.GetComponent<TrafficDynamics>();

            if (TrafficDynamics == null)
            {
                // The added component is not stored here; the constructor reads it back with
                // GetComponent right after this call.
                _trafficActor.gameObject.AddComponent<TrafficDynamics>();
            }
        }

        /// <summary>
        /// Compute the bounding box containing all specified mesh renderers.
        ///     Expect the <paramref name="parentRenderer"/> to have no rotation nor translation.
        ///     Expect the <paramref name="parentRenderer"/> to be deactivated.
        /// </summary>
        /// <param name="parentRenderer">
        ///     The parent transform automatically returned with bounds name starting by "Body".
        /// </param>
        /// <param name="localBoundsInitialized">
        ///     True if <paramref name="localBoundsDefault"/> is already computed and should be used as is.
        /// </param>
        /// <param name="localBoundsDefault">Precomputed local bounds.</param>
        /// <param name="localBounds">The resulting local bounds.</param>
        /// <returns>
        ///     True if the encapsulating bounds is computed.
        ///     False if <paramref name="parentRenderer"/> does not holds any mesh renderers.
        /// </returns>
        private bool TryGetEncapsulatingBounds(Transform parentRenderer,
            bool localBoundsInitialized, Bounds localBoundsDefault,
            out Bounds localBounds)
        {
            // Assigned first because an out parameter must be set on every return path, including
            // the early false returns.
            localBounds = new Bounds();

            // Simply use the parameter if already initialized.
            if (localBoundsInitialized)
            {
                // Precomputed bounds skip the renderer scan entirely, so they must already be
                // expressed relative to the actor.
                localBounds = localBoundsDefault;
            }
            // Otherwise initialize it.
            else
            {
                List<MeshRenderer> allMeshRenderers = new List<MeshRenderer>(16);
                parentRenderer.GetComponentsInChildrenExclusively(ref allMeshRenderers);

                // No mesh renderers means there is nothing to measure; the caller then keeps the
                // default collider dimensions.
                if (allMeshRenderers == null || allMeshRenderers.Count == 0)
                {
                    return false;
                }

                MeshRenderer[] meshRenderers = allMeshRenderers.ToArray();

                if (!TryComputeBodyLocalBounds(meshRenderers, out localBounds))
                {
                    IDrasarioLogger.LogError<Vehicle>("No valid mesh renderer to generate colliders !");
                    return false;
                }

                // Make sure that all wheels are not initialized in the encapsulating bounds
                //    The center of the box may be wrong because of the suspensions
                foreach (var meshRenderer in meshRenderers)
                {
                    // Only renderers whose name contains "Rotor" are added on top of the body
                    // bounds; every other non-body renderer stays out of the box.
                    if (meshRenderer.name.Contains("Rotor"))
                    {
                        EncapsulateBoundingBoxMeshRenderer(ref localBounds, meshRenderer);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Compute the bounding box containing all specified mesh renderers with their name contained in <paramref name="meshRenderers"/>.
        ///     Expect the <paramref name="parentRenderer"/> to have no rotation nor translation.
        ///     Expect the <paramref name="parentRenderer"/> to be deactivated.
        /// </summary>
        /// <param name="meshRenderers">
        ///     <see cref="TrafficDynamicsManager.BodyMeshRendererNames"/>.
        /// </param>
        /// <param name="localBounds">
        ///     The body local bounds, with relative center to <see cref="_trafficActor"/> transform.
        /// </param>
        /// <returns>
        ///     True if the encapsulating bounds is computed.
        ///     False if no body mesh renderers could be found.
        /// </returns>
        protected bool TryComputeBodyLocalBounds(MeshRenderer[] meshRenderers, out Bounds localBounds)
        {
            // The resulting bounding box should be initialize to a global scale representing all mesh
            //    As we are only comparing bounding box with all other, lets just initialize it with the min possible size.
            var initialMaxSize = new Vector3(float.MinValue, float.MinValue, float.MinValue);

            // The bounding box local to the this traffic actor should have no position after we are done comparing sizes.
            localBounds = new Bounds(Vector3.zero, initialMaxSize);

            // Encapsulate every one named as a body into the body bounding box.
            foreach (MeshRenderer meshRenderer in meshRenderers)
            {
                // For most cars exists a mesh renderer that encapsulate all sub-objects as the body of the vehicle.
                //     In some cases, these mesh renderers are hidden under a separate mesh render usually "Body".
                bool shouldIgnoreMeshRenderer = false;

                // Exclusion is checked before inclusion, so a name matching both an excluded and a
                // body pattern is always ignored.
                foreach (string meshRendererNameToExclude in TrafficDynamicsManager.Instance.BodyMeshRendererNamesToExclude)
                {
                    // Ignore unwanted bodies for this vehicle model.
                     if (meshRenderer.name.Contains(meshRendererNameToExclude))
                    {
                        // The loop keeps going after a match; one match is enough to exclude the
                        // renderer.
                        shouldIgnoreMeshRenderer = true;
                    }
                }

                if (shouldIgnoreMeshRenderer == false)
                {
                    foreach (string meshRendererName in TrafficDynamicsManager.Instance.BodyMeshRendererNames)
                    {
                        // A renderer matching several body names is encapsulated once per match,
                        // which leaves the result unchanged because encapsulation is idempotent.
                        if (meshRenderer.name.Contains(meshRendererName))
                        {
                            // We need to invert the transformation because the parameter Bounds of renderers are in world units
                            EncapsulateBoundingBoxMeshRenderer(ref localBounds, meshRenderer);
                        }
                    }
                }
            }

            // Meaning the x, y and z sizes we initialized are never changed with any bounding box
            //     of the vehicle.
            return localBounds.size.z > 0.1f;
        }

        /// <summary>
        /// Encapsulate the <paramref name="localBounds"/> with the local bounding box of <paramref name="meshRenderer"/> relative to the
        ///     <see cref="_trafficActor"/> transform.
        ///     
        /// NOTE: We need to invert the transformation because the local bounds parameter of renderers are in world units.
        /// </summary>
        /// <param name="localBounds"><see cref="_trafficActor"/> local bounds to update.</param>
        /// <param name="meshRenderer">Mesh renderer used to update the parameter <paramref name="localBounds"/>.</param>
        private void EncapsulateBoundingBoxMeshRenderer(ref Bounds localBounds, MeshRenderer meshRenderer)
        {
            // The center and the size both come from world bounds converted to actor-local space,
            // so a scaled or rotated child is measured as it sits on the actor.
            var currentRendererBounds = new Bounds()
            {
                center = _trafficActor.transform.GetLocalPoint(meshRenderer.bounds.center),
                size = _trafficActor.transform.InverseTransformVector(meshRenderer.bounds.size)
            };

            // These debug lines read _trafficDynamics.name, so this method needs the dynamics
            // component to be assigned.
            IDrasarioLogger.LogDebug<Vehicle>("Before encapsulating mesh " + meshRenderer.name + " into "
                + _trafficDynamics.name + ": bounds size " + localBounds.center + " - " + localBounds.size);

            localBounds.Encapsulate(currentRendererBounds);

            IDrasarioLogger.LogDebug<Vehicle>("Encapsulating mesh " + meshRenderer.name + " into "
                + _trafficDynamics.name + ": mesh size from " + meshRenderer.bounds.center + " - " + meshRenderer.bounds.size + " to "
                + currentRendererBounds.center + " - " + currentRendererBounds.size);

            IDrasarioLogger.LogDebug<Vehicle>("After encapsulating mesh " + meshRenderer.name + " into "
                + _trafficDynamics.name + ": bounds size " + localBounds.center + " - " + localBounds.size);
        }

        /// <summary>
        /// Updates and returns a new copy of the given <paramref name="trafficDynamicsDescription"/> updating its 
        ///     <see cref="TrafficDynamicsDescription.ColliderDimensionData"/> with the given <paramref name="bounds"/> values.
        /// </summary>
        /// <param name="trafficDynamicsDescription"><see cref="TrafficDynamics"/> collider description.</param>
        /// <param name="bounds">Traffic actor bounds.</param>
        /// <returns>The updated collider dimension data.</returns>
        private ColliderDimensionData ComputeColliderDimensionDataFromBounds(TrafficDynamicsDescription trafficDynamicsDescription, Bounds bounds)
        {
            // Only the size and center come from the bounds; scale, center offset and vertical
            // offset are taken from the description's existing dimension data.
            return BaseColliderHelper.ComputeColliderDimensionDataFromBounds(trafficDynamicsDescription.ColliderShape, bounds, trafficDynamicsDescription.ColliderDimensionData.Scale, trafficDynamicsDescription.ColliderDimensionData.CenterOffset, trafficDynamicsDescription.ColliderDimensionData.VerticalOffsetToRemoveFromCollisionHeight);
        }
        #endregion
    }
}
