/*
 * Holds per-entity timing and state for replicating dynamic bodies over multiplayer: collision and
 * deactivation timers, latency, interpolation and extrapolation ids, fixed-time lead and an
 * emergency-teleport flag.
 */
using Unity.Entities;

namespace Drasario.Physics.DOTS
{
    public struct SyncMultiplayerDynamicsComponentData : IComponentData
    {
        public float DurationWithoutCollision;
        public float DurationSinceReplicationTemporaryDeactivation;
        
        public float Latency;
        public float TimeSinceReceivedMessage;
        
        public int InterpolationId;
        public int ExtrapolationId;
        public float FixedTimeAhead;

        public bool WasTeleportedInEmergency;
        
        /// <summary>
        /// Sets both durations to float.MaxValue and clears the teleport flag; latency, timing and
        /// id fields keep their existing values.
        /// </summary>
        public void Init()
        {
            DurationWithoutCollision = float.MaxValue;
            DurationSinceReplicationTemporaryDeactivation = float.MaxValue;
            WasTeleportedInEmergency = false;
        }
    }
}
