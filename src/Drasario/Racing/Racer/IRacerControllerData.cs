/*
 * Declares the contract for a racer's deletable input data. It has hooks for race retry, device
 * attach and detach, main-device changes, and replay and rewind state. It also has per-channel
 * registration of input preventers for the engine, steering, brake and gearbox.
 */
using Drasario.Common;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Racer
{
    /// <summary>
    /// Contain all the data needed for the Input Players
    /// </summary>
    public abstract class IRacerControllerData : IDeletable
    {
        public abstract void Delete();

        public abstract void OnRaceRetried();
        public abstract void OnDeviceAttached(InputDevice device);
        public abstract void OnDeviceDetached(InputDevice device);
        public abstract void OnMainDeviceChanged(InputDevice oldDevice, InputDevice newDevice);

        public abstract void OnReplayStateChanged(bool started);
        public abstract void OnRewindStartChanged(bool started);
       
        /// <summary>
        /// Preventers are plain objects that act as tokens, and each Add method here has a matching
        /// Remove method below that takes the same object.
        /// </summary>
        public abstract void AddPreventerInputEngine(object preventer);
        public abstract void AddPreventerInputSteering(object preventer);
        public abstract void AddPreventerInputBrake(object preventer);
        public abstract void AddPreventerInputGearBox(object preventer);

        /// <summary>
        /// These are the counterparts of the Add methods above, one for each input channel.
        /// </summary>
        public abstract void RemovePreventerInputEngine(object preventer);
        public abstract void RemovePreventerInputSteering(object preventer);
        public abstract void RemovePreventerInputBrake(object preventer);
        public abstract void RemovePreventerInputGearBox(object preventer);
    }
}
