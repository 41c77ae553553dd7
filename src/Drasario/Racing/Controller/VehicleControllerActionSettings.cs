/*
 * Asset that lists, for each vehicle command, the Input System actions bound to it: steering,
 * throttle, brake, handbrake, gear shifts, cameras and engine start and stop. A list per command
 * lets several actions drive the same command. The getters return the serialized List instances
 * rather than copies, so a caller that edits one changes the asset's data for every reader.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;


namespace Drasario.Racing.Controller
{
    public class VehicleControllerActionSettings : ScriptableObject
    {
        [Header("Engine Controller Actions")]
        [SerializeField] List<InputActionReference> _steering;
        [SerializeField] List<InputActionReference> _accelerate;
        [SerializeField] List<InputActionReference> _brake;
        [SerializeField] List<InputActionReference> _handBrake;
        [SerializeField] List<InputActionReference> _shiftUp;
        [SerializeField] List<InputActionReference> _shiftDown;
        [SerializeField] List<InputActionReference> _rearCamera;
        [SerializeField] List<InputActionReference> _changeCamera;
        [SerializeField] List<InputActionReference> _startEngine;
        [SerializeField] List<InputActionReference> _stopEngine;

        // API

        public List<InputActionReference> Steering => _steering;

        public List<InputActionReference> Accelerate => _accelerate;

        public List<InputActionReference> Brake => _brake;

        public List<InputActionReference> HandBrake => _handBrake;

        public List<InputActionReference> ShiftUp => _shiftUp;

        public List<InputActionReference> ShiftDown => _shiftDown;

        public List<InputActionReference> RearCamera => _rearCamera;

        public List<InputActionReference> ChangeCamera => _changeCamera;

        public List<InputActionReference> StartEngine => _startEngine;

        public List<InputActionReference> StopEngine => _stopEngine;
    }
}
