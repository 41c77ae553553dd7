/*
 * Actor module that attaches pilot IK to a vehicle. It waits for the pilot to be instantiated,
 * then creates a hand-on-wheel handler and a foot-pedal handler and ticks them each Update.
 * PreloadInitialize has to run before the pilot appears, because that is where the module finds
 * the pilot module and subscribes to PilotInstantiated. Until that event fires, both handlers are
 * null and Update does nothing. Delete unsubscribes and disposes whichever handlers exist.
 */
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.GCU3.Pilot
{
    public sealed class PilotIKAnimationActorModule : IActorModule, IUpdatableActorModule, IPreloadInitializationActorModule
    {
        #region Variables

        private VehicleActor _vehicleActor;
        private PilotActorModule _pilotModule;
        private PilotIKAnimationsSettings _settings;
        private IKHandWheelHandler _ikHandWheelHandler;
        private IKFootPedalHandler _ikFootPedalHandler;

        #endregion

        #region Constructor / Destructor

        public PilotIKAnimationActorModule(VehicleActor vehicleActor, PilotIKAnimationsSettings settings)
        {
            _vehicleActor = vehicleActor;
            _settings = settings;
        }

        public void Delete()
        {
            _vehicleActor = null;
            _settings = null;

            if (_pilotModule != null)
            {
                _pilotModule.PilotInstantiated -= OnPilotInstantiated;
                _pilotModule = null;
            }

            if (_ikHandWheelHandler != null)
            {
                _ikHandWheelHandler.Dispose();
                _ikHandWheelHandler = null;
            }
            if (_ikFootPedalHandler != null)
            {
                _ikFootPedalHandler.Dispose();
                _ikFootPedalHandler = null;
            }
        }

        #endregion

        #region API

        public void PreloadInitialize()
        {
            // If the vehicle has no pilot module the event is never subscribed and no IK handlers
            // are ever created.
            if (_vehicleActor.TryGetFirstModule(out _pilotModule))
            {
                _pilotModule.PilotInstantiated += OnPilotInstantiated;
            }
        }

        public void Update(float deltaTime)
        {
            if (_ikHandWheelHandler != null)
            {
                _ikHandWheelHandler.Update(deltaTime);
            }
            if (_ikFootPedalHandler != null)
            {
                _ikFootPedalHandler.Update(deltaTime);
            }
        }

        public void Activate() { }

        public void Deactivate() { }

        public void OnModuleAdded(IActorModule addedModule) { }

        public void OnModuleAttached() { }

        public void OnModuleDetached() { }

        public void OnModuleRemoved(IActorModule removedModule) { }

        #endregion

        #region Private Methods

        private void OnPilotInstantiated(GameObject pilot)
        {
            // Unsubscribing first makes this one-shot, so a later pilot instantiation does not
            // create another pair of handlers.
            _pilotModule.PilotInstantiated -= OnPilotInstantiated;

            // Both handlers take the pilot module's PilotTransform rather than the pilot object
            // passed in; the hand handler receives the whole vehicle actor, the foot handler only
            // its transform.
            _ikHandWheelHandler = new IKHandWheelHandler(_settings, _pilotModule.PilotTransform, _vehicleActor);
            _ikFootPedalHandler = new IKFootPedalHandler(_settings, _pilotModule.PilotTransform, _vehicleActor.transform);
        }

        #endregion
    }
}
