/*
 * Abstract replay module for a vehicle actor that is also IReplayUserData, so its state is written
 * and read through SerializationWriter and SerializationReader. Recording and playback are each
 * bracketed by a TryStart and TryStop pair. Stopping a recording returns the replay bytes and a
 * speed-hack flag, and the dispose flags decide whether the writer or reader is released.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Serialization;

namespace Drasario.Racing.Actor.VehicleActor
{
    public abstract class IVehicleActorReplayModule : IActorModule, IDeletable, IReplayUserData
    {
        #region Public functions

        public abstract void Deactivate();
        public abstract void Activate();
        
        public abstract void Initialize();
        /// <summary>
        /// Delete does no cleanup of its own beyond DestroyReplayData, so any replay state an
        /// implementation holds must be freed there or in an override.
        /// </summary>
        public virtual void Delete() { DestroyReplayData(); }
        
        public virtual void OnModuleAdded(IActorModule addedModule) { }
        public virtual void OnModuleRemoved(IActorModule removedModule) { }
        public virtual void OnModuleAttached() {}
        public virtual void OnModuleDetached() {}

        public abstract bool TryStartWritingReplay(bool hasRewindMode, bool writeReplayDebug);
        public abstract bool TryStopWritingReplay(bool useDynamicsTime, out byte[] replayContent, out bool hasSpeedHackDetected, bool disposeReplayWriter);
        
        public abstract bool TryStartReadingReplay(bool isMotionLocked, byte[] replayContent, bool hasRewindMode, bool readReplayDebug);
        public abstract bool TryStopReadingReplay(bool disposeReplayReader);

        public abstract void PauseReplayWriting(bool pause);

        public abstract void DestroyReplayData();
        
        public abstract int GetReplayDataSize();

        public abstract bool TryWriteReplayData(SerializationWriter writer);

        public abstract bool TryReadReplayData(SerializationReader reader);
        #endregion
    }
}
