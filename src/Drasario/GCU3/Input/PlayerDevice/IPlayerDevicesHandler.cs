/*
 * A disposable handler for player input devices. It has Init and Update calls, an asynchronous
 * attempt to fix missing devices whose end is signalled by an event carrying a bool, and a check
 * of whether a device is usable.
 */
using System;
using System.Threading.Tasks;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.Input.PlayerDevice
{
	public interface IPlayerDevicesHandler : IDisposable
	{
        event Action<bool> MissingDevicesHandlingFinished;
        void Init();
        void Update();

        Task TryToFixMissingDevices();
        void ResetPlayers();

        bool IsDeviceUsable(InputDevice device);
	}
}
