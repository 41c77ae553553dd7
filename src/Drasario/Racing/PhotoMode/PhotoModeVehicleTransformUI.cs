/*
 * UI behaviour that turns button input into events. Each translate or rotate method raises a unit
 * direction vector on its event, and the reset methods raise which part of the vehicle transform
 * to reset. The component changes no transform itself; listeners on the three events apply the
 * changes and choose the step size. OnPointerUp clears the event system's selection so a button
 * does not stay selected after release.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// Only POSITION and ROTATION are raised here; NONE is never sent by this component.
/// </summary>
public enum ResetVehicle
{
    NONE,
    POSITION,
    ROTATION
}

namespace Drasario.Racing.PhotoMode
{
    [System.Serializable]
    public class TranslateChosenEvent : UnityEvent<Vector3>
    { }

    [System.Serializable]
    public class RotateChosenEvent : UnityEvent<Vector3>
    { }

    [System.Serializable]
    public class VehicleResetEvent : UnityEvent<ResetVehicle>
    { }

    public class PhotoModeVehicleTransformUI : UIBehaviour
    {
        /// <summary>
        /// The events are created in field initializers, so the properties never return null and
        /// listeners can attach at any time.
        /// </summary>
        private TranslateChosenEvent _translateChosenEvent = new TranslateChosenEvent();
        private VehicleResetEvent _vehicleResetEvent = new VehicleResetEvent();
        private RotateChosenEvent _rotateChosenEvent = new RotateChosenEvent();

        public TranslateChosenEvent TranslateChosenEvent { get => _translateChosenEvent; }
        public RotateChosenEvent RotateChosenEvent { get => _rotateChosenEvent; }
        public VehicleResetEvent VehicleResetEvent { get => _vehicleResetEvent; }

        public void OnPointerUp()
        {
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// TranslateOnX(false) raises (-1, 0, 0), and TranslateOnX(true) raises (1, 0, 0).
        /// </summary>
        public void TranslateOnX(bool moveRight)
        {
            Vector3 translateDir = Vector3.zero;

            if (moveRight)
            {
                translateDir = Vector3.right;
            }
            else
            {
                translateDir = Vector3.left;
            }

            _translateChosenEvent.Invoke(translateDir);
        }

        public void TranslateOnY(bool moveUp)
        {
            Vector3 translateDir = Vector3.zero;

            if (moveUp)
            {
                translateDir = Vector3.up;
            }
            else
            {
                translateDir = Vector3.down;
            }

            _translateChosenEvent.Invoke(translateDir);
        }

        public void TranslateOnZ(bool moveForward)
        {
            Vector3 translateDir = Vector3.zero;

            if (moveForward)
            {
                translateDir = Vector3.forward;
            }
            else
            {
                translateDir = Vector3.back;
            }

            _translateChosenEvent.Invoke(translateDir);
        }

        /// <summary>
        /// Rotation events carry unit vectors too, for example (±1, 0, 0) here. The listener
        /// decides whether a vector means an axis or an Euler step.
        /// </summary>
        public void RotateOnX(bool rotateRight)
        {
            Vector3 rotateDir = Vector3.zero;

            if (rotateRight)
            {
                rotateDir = Vector3.right;
            }
            else
            {
                rotateDir = Vector3.left;
            }

            _rotateChosenEvent.Invoke(rotateDir);
        }

        public void RotateOnY(bool rotateUp)
        {
            Vector3 rotateDir = Vector3.zero;

            if (rotateUp)
            {
                rotateDir = Vector3.up;
            }
            else
            {
                rotateDir = Vector3.down;
            }

            _rotateChosenEvent.Invoke(rotateDir);
        }

        /// <summary>
        /// This raises on the rotate event, (0, 0, ±1), despite the local variable's name.
        /// </summary>
        public void RotateOnZ(bool rotateForward)
        {
            Vector3 translateDir = Vector3.zero;

            if (rotateForward)
            {
                translateDir = Vector3.forward;
            }
            else
            {
                translateDir = Vector3.back;
            }

            _rotateChosenEvent.Invoke(translateDir);
        }

        /// <summary>
        /// Listeners get POSITION and restore only the position, leaving rotation unchanged.
        /// </summary>
        public void ResetVehiclePosition()
        {
            _vehicleResetEvent.Invoke(ResetVehicle.POSITION);
        }

        public void ResetVehicleRotation()
        {
            _vehicleResetEvent.Invoke(ResetVehicle.ROTATION);
        }
    }
}
