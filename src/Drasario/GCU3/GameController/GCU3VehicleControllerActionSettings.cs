/*
 * Adds four GCU3 binding lists to the inherited vehicle action settings: radio next, radio
 * previous, orbital camera and cockpit camera, each serialized and exposed through a read-only
 * property.
 */
using System.Collections.Generic;
using Drasario.Racing.Controller;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.GameController
{
    public sealed class GCU3VehicleControllerActionSettings : VehicleControllerActionSettings
    {
        public List<InputActionReference> RadioNext => _radioNext;
        public List<InputActionReference> RadioPrevious => _radioPrevious;
        public List<InputActionReference> OrbitalCamera => _orbitalCamera;
        public List<InputActionReference> CockpitCamera => _cockpitCamera;

        [Header("GCU3 Controller Actions")]
        [SerializeField] private List<InputActionReference> _radioNext = new();
        [SerializeField] private List<InputActionReference> _radioPrevious = new();
        [SerializeField] private List<InputActionReference> _orbitalCamera = new();
        [SerializeField] private List<InputActionReference> _cockpitCamera = new();
    }
}
