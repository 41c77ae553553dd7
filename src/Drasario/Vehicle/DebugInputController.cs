/*
 * Lets a developer drive every registered car from inspector values. While override is on, one
 * shared PlayerInputController receives the serialized pedal and steering positions and is
 * assigned to each car. When override is off, each car is given back the controller captured for
 * it. The component also locks or unlocks every car's motion each frame. It keeps its car list in
 * step with the singleton's add/remove event, which it subscribes to in Awake and leaves in
 * OnDestroy.
 */
using Drasario.Common;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class DebugInputController : MonoBehaviour
    {
        /// <summary>
        /// Inspector values; the three positions are copied into the shared controller on every
        /// frame while overriding and no car is recording.
        /// </summary>
        [SerializeField] [Header("Inputs")] private bool _overrideInputs = true;
        [SerializeField] private bool _lockMotion;
        [SerializeField] private float _enginePosition;
        [SerializeField] private float _brakingPosition;
        [SerializeField] private float _steeringPosition;

		/// <summary>
		/// A single controller is shared by all cars while overriding, so every car receives
		/// identical inputs.
		/// </summary>
		private VehicleInputController _inputController = new PlayerInputController();
        
		/// <summary>
		/// Stays null until Update first sees at least one car; the restore branch reads it by the
		/// same index it uses for _listDynamics.
		/// </summary>
		private List<VehicleInputController> _listInitialControllers;
        private List<Dynamics> _listDynamics = new List<Dynamics>();

        private void Awake()
        {
            // Starts from the cars already registered, then follows later additions and removals
            // through the event.
            _listDynamics.AddRange(DynamicsSingleton.Instance.DynamicsList);
            DynamicsSingleton.Instance.AddRemoveDynamicsEventHandler += AddRemoveDynamicsEvent;
        }

        private void OnDestroy()
        {
            // Unsubscribes only when a singleton instance still exists.
            if (DynamicsSingleton.Instance != null)
            {
                DynamicsSingleton.Instance.AddRemoveDynamicsEventHandler -= AddRemoveDynamicsEvent;
            }
        }

        /// <summary>
        /// True as soon as any tracked car is in Record control mode; false for an empty list.
        /// </summary>
        private bool DynamicsInRecordMode()
        {
            foreach (var vehicleDynamics in _listDynamics)
            {
                if (vehicleDynamics.ControlMode == ControlMode.Record)
                {
                    return true;
                }
            }
            return false;
        }

        private void Update()
        {
            // The original controllers are captured only once; cars added later get their entry
            // appended when they are added, so restoring by index stays within the captured list.
            if (_listInitialControllers == null && _listDynamics.Count > 0)
            {
                _listInitialControllers = new List<VehicleInputController>();
                foreach (var vehicleDynamics in _listDynamics)
                {
                    _listInitialControllers.Add(vehicleDynamics?.InputController);
                }
            }

            foreach (var vehicleDynamics in _listDynamics)
            {
                if (vehicleDynamics != null)
                {
                    // The lock is applied or released on every frame with this component as the
                    // locker, so toggling the inspector flag takes effect on the next Update.
                    if (_lockMotion)
                    {
                        vehicleDynamics.AddMotionLocked(this);
                    }
                    else
                    {
                        vehicleDynamics.RemoveMotionLocked(this);
                    }
                }
            }

            if (_overrideInputs)
            {
                // While any car records, the shared controller's positions are neither written nor
                // updated, but the controller is still assigned to every car below.
                if (!DynamicsInRecordMode())
                {
                    _inputController.Engine.PedalPosition = _enginePosition;
                    _inputController.Braking.PedalPosition = _brakingPosition;
                    _inputController.Steering.Position = _steeringPosition;

                    _inputController.UpdateControls(Time.deltaTime);
                }
                    
                foreach (var vehicleDynamics in _listDynamics)
                {
                    if (vehicleDynamics != null)
                    {
                        vehicleDynamics.SetInputController(_inputController);
                    }
                }
            }
            else
            {
                // i advances for null entries too, so it stays equal to the entry's position in
                // the list.
                int i = 0;
                foreach (var vehicleDynamics in _listDynamics)
                {
                    if (vehicleDynamics != null)
                    {
                        vehicleDynamics.SetInputController(_listInitialControllers[i]);
                    }

                    ++i;
                }
            }
        }

        private void AddRemoveDynamicsEvent(Dynamics dynamics, bool add)
        {
            if (add)
            {
                // Duplicate adds are ignored. The car's current controller is appended only if the
                // initial list has already been captured; otherwise the first capture in Update
                // picks it up.
                if (!_listDynamics.Contains(dynamics))
                {
                    _listDynamics.Add(dynamics);
                    _listInitialControllers?.Add(dynamics?.InputController);
                }
            }
            else
            {
                if (_listDynamics.Contains(dynamics))
                {
                    _listDynamics.Remove(dynamics);
                }
            }
        }
    }
}
