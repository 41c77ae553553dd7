/*
 * Collects vehicle dynamics events written by jobs into persistent native lists and delivers them
 * on the main thread to managed dynamics objects. A producer calls a GetOrCreate…ParallelWriter
 * method to size a list and get a writer for its job, then registers that job's handle with
 * AddInputDependency. OnUpdate completes every registered handle before reading, sends each entry
 * in list order, and clears the lists. The lists stay allocated until OnDestroy disposes them.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine.Scripting;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Ordered last in the simulation group so that producer jobs scheduled earlier in the frame
    /// have already been registered when OnUpdate completes their combined handle.
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]

    public class DynamicsEventUpdateSystem : SystemBase
    {
        /// <summary>
        /// Combined handle of every producer job registered since the last OnUpdate; a default
        /// handle means nothing is pending.
        /// </summary>
        private JobHandle _inputDependency;

        /// <summary>
        /// Each event kind has its own list, allocated lazily with Allocator.Persistent by the
        /// matching getter; until then IsCreated is false and OnUpdate skips it.
        /// </summary>
        private NativeList<CollisionEventArgs> _collisionEventArgs;
        private NativeList<AeroEventArgs> _aeroEventArgs;
        private NativeList<AxleEventArgs> _axleEventArgs;
        private NativeList<EngineEventArgs> _engineEventArgs;
        private NativeList<GearBoxEventArgs> _gearBoxEventArgs;

        [Preserve]
        protected override void OnDestroy()
        {
            // Persistent lists are not freed automatically, so each created one is disposed here;
            // the IsCreated checks skip kinds that no producer ever requested.
            base.OnDestroy();
            
            if (_collisionEventArgs.IsCreated)
            {
                _collisionEventArgs.Dispose();
            }
            if (_aeroEventArgs.IsCreated)
            {
                _aeroEventArgs.Dispose();
            }
            if (_axleEventArgs.IsCreated)
            {
                _axleEventArgs.Dispose();
            }
            if (_engineEventArgs.IsCreated)
            {
                _engineEventArgs.Dispose();
            }
            if (_gearBoxEventArgs.IsCreated)
            {
                _gearBoxEventArgs.Dispose();
            }
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // Reading the lists here while producer jobs may still write through their parallel
            // writers would race, so all registered jobs are finished first; the handle is then
            // reset so combining starts from empty again.
            _inputDependency.Complete();
            _inputDependency = new JobHandle();
            
            if (_collisionEventArgs.IsCreated)
            {
                // Length is read once before the loop, and Clear afterwards drops the entries but
                // keeps the allocated capacity for the next round.
                for (int i = _collisionEventArgs.Length, j = 0; j < i; j++)
                {
                    var eventArgs = _collisionEventArgs[j];
                    // Collision entries carry only an entity, so the managed dynamics object is
                    // looked up through the DynamicsSingleton; the other kinds carry their
                    // Dynamics reference directly.
                    TrueSingleton<DynamicsSingleton>.Instance.GetDynamicsByEntity(eventArgs.Entity).SendCollisionEvent(eventArgs);
                }
                _collisionEventArgs.Clear();
            }

            if (_aeroEventArgs.IsCreated)
            {
                for (int i = _aeroEventArgs.Length, j = 0; j < i; j++)
                {
                    var eventArgs = _aeroEventArgs[j];
                    eventArgs.Dynamics.SendAeroEvent(eventArgs);
                }
                _aeroEventArgs.Clear();
            }

            if (_axleEventArgs.IsCreated)
            {
                for (int i = _axleEventArgs.Length, j = 0; j < i; j++)
                {
                    // SendAxleEvent is called on CarDynamics, so each entry's Dynamics is cast to
                    // that type before sending.
                    var eventArgs = _axleEventArgs[j];
                    (eventArgs.Dynamics as CarDynamics).SendAxleEvent(eventArgs);
                }
                _axleEventArgs.Clear();
            }

            if (_engineEventArgs.IsCreated)
            {
                for (int i = _engineEventArgs.Length, j = 0; j < i; j++)
                {
                    var eventArgs = _engineEventArgs[j];
                    eventArgs.Dynamics.SendEngineEvent(eventArgs);
                }
                _engineEventArgs.Clear();
            }

            if (_gearBoxEventArgs.IsCreated)
            {
                for (int i = _gearBoxEventArgs.Length, j = 0; j < i; j++)
                {
                    var eventArgs = _gearBoxEventArgs[j];
                    eventArgs.Dynamics.SendGearBoxEvent(eventArgs);
                }
                _gearBoxEventArgs.Clear();
            }
        }

        internal void AddInputDependency(JobHandle inputDep)
        {
            // Handles from several producers accumulate here until OnUpdate completes and resets
            // them.
            _inputDependency = JobHandle.CombineDependencies(_inputDependency, inputDep);
        }

        /// <summary>
        /// DynamicsPrepareCollisionEventSystem reads at most this many stateful events per vehicle
        /// per run, which keeps its AddNoResize writes within the capacity computed below.
        /// </summary>
        internal const int NbCollisionEventByVehicle = 4;

        /// <summary>
        /// Capacity only ever grows. Unlike the other getters, this one does not clear the list, so
        /// collision entries added by several calls before the next OnUpdate stay queued together.
        /// </summary>
        internal NativeList<CollisionEventArgs>.ParallelWriter GetOrCreateCollisionEventArgsParallelWriter(int entityCount)
        {
            // Example: 10 vehicles with GetMaxNbFramesByDeltaTime returning 3 need 10 * 3 * 4 =
            // 120 slots.
            int capacity = entityCount * CommonDOTSManager.Instance.GetMaxNbFramesByDeltaTime() * NbCollisionEventByVehicle;

            if (!_collisionEventArgs.IsCreated)
            {
                _collisionEventArgs = new NativeList<CollisionEventArgs>(capacity, Allocator.Persistent);
            }
            else if (_collisionEventArgs.Capacity < capacity)
            {
                _collisionEventArgs.Capacity = capacity;
            }

            return _collisionEventArgs.AsParallelWriter();
        }

        internal NativeList<AeroEventArgs>.ParallelWriter GetOrCreateAeroEventArgsParallelWriter(int entityCount)
        {
            int capacity = entityCount * CommonDOTSManager.Instance.GetMaxNbFramesByDeltaTime();

            if (!_aeroEventArgs.IsCreated)
            {
                _aeroEventArgs = new NativeList<AeroEventArgs>(capacity, Allocator.Persistent);
            }
            else if (_aeroEventArgs.Capacity < capacity)
            {
                _aeroEventArgs.Capacity = capacity;
            }
            // Clearing here drops any aero entries that OnUpdate has not yet delivered, so only
            // writes made after this call remain.
            _aeroEventArgs.Clear();

            return _aeroEventArgs.AsParallelWriter();
        }
        
        internal NativeList<AxleEventArgs>.ParallelWriter GetOrCreateAxleEventArgsParallelWriter(int entityCount)
        {
            // Two entries are budgeted per entity; 5 entities with GetMaxNbFramesByDeltaTime
            // returning 2 give 5 * 2 * 2 = 20 slots.
            int capacity = entityCount * CommonDOTSManager.Instance.GetMaxNbFramesByDeltaTime() * 2;

            if (!_axleEventArgs.IsCreated)
            {
                _axleEventArgs = new NativeList<AxleEventArgs>(capacity, Allocator.Persistent);
            }
            else if (_axleEventArgs.Capacity < capacity)
            {
                _axleEventArgs.Capacity = capacity;
            }
            _axleEventArgs.Clear();

            return _axleEventArgs.AsParallelWriter();
        }

        internal NativeList<EngineEventArgs>.ParallelWriter GetOrCreateEngineEventArgsParallelWriter(int entityCount)
        {
            int capacity = entityCount * CommonDOTSManager.Instance.GetMaxNbFramesByDeltaTime();

            if (!_engineEventArgs.IsCreated)
            {
                _engineEventArgs = new NativeList<EngineEventArgs>(capacity, Allocator.Persistent);
            }
            else if (_engineEventArgs.Capacity < capacity)
            {
                _engineEventArgs.Capacity = capacity;
            }
            // Entries not yet delivered by OnUpdate are dropped here, as in the aero and axle
            // getters.
            _engineEventArgs.Clear();

            return _engineEventArgs.AsParallelWriter();
        }
        
        internal NativeList<GearBoxEventArgs>.ParallelWriter GetOrCreateGearBoxEventArgsParallelWriter(int entityCount)
        {
            int capacity = entityCount * CommonDOTSManager.Instance.GetMaxNbFramesByDeltaTime();

            if (!_gearBoxEventArgs.IsCreated)
            {
                _gearBoxEventArgs = new NativeList<GearBoxEventArgs>(capacity, Allocator.Persistent);
            }
            else if (_gearBoxEventArgs.Capacity < capacity)
            {
                _gearBoxEventArgs.Capacity = capacity;
            }
            // As with engine events, the list is emptied before the writer is handed out.
            _gearBoxEventArgs.Clear();

            return _gearBoxEventArgs.AsParallelWriter();
        }
    }
}
