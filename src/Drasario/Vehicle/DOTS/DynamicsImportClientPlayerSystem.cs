/*
 * Each frame, copies the motion-time samples held by remotely controlled client players into a
 * dynamic buffer on each player's vehicle entity, so ECS systems can read them. The attributes
 * place it first in the simulation group, after DynamicsImportUpdateSystem and before fixed-step
 * physics.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.Vehicle.DOTS
{
    [UpdateAfter(typeof(DynamicsImportUpdateSystem))]
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(FixedStepSimulationSystemGroup))]
    class DynamicsImportClientPlayerSystem : SystemBase
    {
        private BufferLookup<DynamicsClientPlayerMotionTime> _dynamicsClientPlayerMotionTimeBuffer;

        [Preserve]
        public DynamicsImportClientPlayerSystem()
        {
        }

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            _dynamicsClientPlayerMotionTimeBuffer = GetBufferLookup<DynamicsClientPlayerMotionTime>();
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // The lookup must be refreshed every update before it is indexed, because structural
            // changes since the last frame invalidate it.
            _dynamicsClientPlayerMotionTimeBuffer.Update(this);

            foreach (DynamicsClientPlayer clientPlayer in TrueSingleton<SyncMultiplayerSingleton>.Instance.ClientPlayers)
            {
                // Only players driven remotely whose dynamics run in Network mode get their buffer
                // rewritten; any other player's buffer is left as it was.
                if (clientPlayer != null && clientPlayer.IsControlledRemotely() && clientPlayer.Dynamics != null && clientPlayer.Dynamics.ControlMode == ControlMode.Network)
                {
                    Entity playerEntity = clientPlayer.Dynamics.EntityECS;
                    DynamicBuffer<DynamicsClientPlayerMotionTime> motionBuffer = _dynamicsClientPlayerMotionTimeBuffer[playerEntity];
                    // Clearing first makes the buffer mirror this frame's list exactly instead of
                    // piling up samples from earlier frames.
                    motionBuffer.Clear();
                    foreach(DynamicsClientPlayerMotionTime motionTime in clientPlayer.DynamicsClientPlayerMotionTimeList)
                    {
                        _dynamicsClientPlayerMotionTimeBuffer[playerEntity].Add(motionTime);
                    }
                }
            }
        }
    }
}
