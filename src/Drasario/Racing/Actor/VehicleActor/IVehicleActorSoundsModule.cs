/*
 * Abstract sound module for a vehicle actor whose audio is split into aero, collision, engine,
 * gearbox, transmission, axle, skid, rolling and suspension-bump channels. Global Try methods
 * start, stop, pause, resume and restart all sound. Per-channel TryStart and TryStop toggle a
 * single channel, and TryHandle methods feed it the matching dynamics event arguments. The axle
 * channel has only a handler, while skid, rolling and suspension bump have only start and stop,
 * and every operation returns a bool that derived classes set.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Physics.Dynamics;
using Drasario.Vehicle;

namespace Drasario.Racing.Actor.VehicleActor
{
    public abstract class IVehicleActorSoundsModule : IActorModule, IDeletable
    {
        #region Public functions

        public abstract void Delete();
        public abstract void Initialize();
        /// <summary>
        /// Activation is offered both as this flag-taking setter and as the separate Activate and
        /// Deactivate methods below.
        /// </summary>
        public abstract void SetActivated(bool isActivated);
        public abstract void Deactivate();
        public abstract void Activate();

        public abstract bool TryStartSound();
        public abstract bool TryStopSound();
        public abstract bool TryResumeSound();
        public abstract bool TryPauseSound();
        public abstract bool TryRestartSound();

        //Aero
        public abstract bool TryStartAeroSound();
        public abstract bool TryStopAeroSound();
        public abstract bool TryHandleAeroSound(AeroEventArgs eventArgs);

        //Collision
        public abstract bool TryStartCollisionSound();
        public abstract bool TryStopCollisionSound();
        public abstract bool TryHandleCollisionSound(CollisionEventArgs eventArgs);

        //Engine
        public abstract bool TryStartEngineSound();
        public abstract bool TryStopEngineSound();
        public abstract bool TryHandleEngineSound(EngineEventArgs eventArgs);

        //GearBox
        public abstract bool TryStartGearBoxSound();
        public abstract bool TryStopGearBoxSound();
        public abstract bool TryHandleGearBoxSound(GearBoxEventArgs eventArgs);

        //Transmission
        public abstract bool TryStartTransmissionSound();
        public abstract bool TryStopTransmissionSound();
        /// <summary>
        /// The transmission handler takes EngineEventArgs rather than a type of its own, so it
        /// receives the same data shape as the engine channel.
        /// </summary>
        public abstract bool TryHandleTransmissionSound(EngineEventArgs eventArgs);

        //Axle
        public abstract bool TryHandleAxleSound(AxleEventArgs eventArgs);

        //Skid
        public abstract bool TryStartSkidSound();
        public abstract bool TryStopSkidSound();

        //Rolling
        public abstract bool TryStartRollingSound();
        public abstract bool TryStopRollingSound();

        //SuspensionBump
        public abstract bool TryStartSuspensionBumpSound();
        public abstract bool TryStopSuspensionBumpSound();

        public virtual void OnModuleAdded(IActorModule addedModule) { }
        public virtual void OnModuleRemoved(IActorModule removedModule) { }
        public virtual void OnModuleAttached() { }
        public virtual void OnModuleDetached() { }

        #endregion Public functions
    }
}
