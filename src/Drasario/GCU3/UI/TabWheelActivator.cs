using DirectInputManager;
using Drasario.Core.Inputs;
using Drasario.GCU3.Input.InputDevices;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Activate/Deactivate the GameObject and its components that are enabled for wheel device
    /// </summary>
    public class TabWheelActivator : MonoBehaviour
    {
        // Unity Methods ================================================================

        #region Unity Methods

        /// <summary>
        /// Switch the activate state of the Gameobject
        /// </summary>
        private void Start()
        {
            // The check runs once at start and again on each device event below.
            Switch();
            // Removing before adding keeps a single subscription if Start runs again on the same
            // instance.
            DIManager.OnDeviceAdded -= OnDeviceAdded;
            DIManager.OnDeviceAdded += OnDeviceAdded;
            // Removal reuses the added handler, since both events only need the tab state
            // recomputed.
            DIManager.OnDeviceRemoved -= OnDeviceAdded;
            DIManager.OnDeviceRemoved += OnDeviceAdded;
        }

        /// <summary>
        /// Unsubscribes from the device events
        /// </summary>
        private void OnDestroy()
        {
            // The device events are static, so the handlers are detached whatever else the
            // scene unload has already destroyed.
            DIManager.OnDeviceAdded -= OnDeviceAdded;
            DIManager.OnDeviceRemoved -= OnDeviceAdded;
        }

        #endregion Unity Methods

        #region Switcher Methods

        /// <summary>
        /// Activates the GameObject if a Wheel device is available
        /// </summary>
        private void Switch()
        {
            bool activationState = true;
            activationState = activationState;
            // The result is true only if at least one supported wheel device is present.
            activationState &= GetGCU3DevicesAvailability();

            gameObject.SetActive(activationState);
        }

        #endregion Switcher Methods

        #region Work and States Management

        /// <summary>
        /// Activates the active state if any of the GCU3 SDK-RS device is detected in DirectInput devices list
        /// </summary>
        private bool GetGCU3DevicesAvailability()
        {
            // Devices are read from the Input System list, not from the DirectInput event
            // argument.
            foreach (var device in UnityEngine.InputSystem.InputSystem.devices)
            {
                // Only these wheel device types count; any other wheel type keeps the tab hidden.
                if (device is Drasario.Core.Inputs.DIRacingWheel.DIRacingWheelDevice  ||
                    device is FanatecRacingWheelDevice           ||
                    device is LogitechG29RacingWheelDevice       ||
                    device is LogitechG920RacingWheelDevice      ||
                    device is LogitechG923RacingWheelDevice      ||
                    device is ThrustmasterRacingWheelDevice
                    )
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Switch the activation state of the Gameobject after device is detected in DirectInput devices list
        /// </summary>
        private void OnDeviceAdded(DeviceInfo device)
        {
            Switch();
        }
        #endregion Work and States Management
    }
}
