using System;
using Unity.Entities;
using Unity.Collections;
using Unity.Transforms;
using Drasario.Serialization;
using UnityEngine.Jobs;
using Unity.Burst;
using Unity.Jobs;
using UnityEngine;
using Unity.Mathematics;
using static Drasario.DOTS.MathUtils;
using Debug = UnityEngine.Debug;
using Drasario.Common;

namespace Drasario.DOTS
{
    #region callback systems

    /// <summary>
    /// When placed in a ComponentSystemGroup system group, will call you each frame when 
    /// the world simulation loop reaches that group to get the update deltaTime via a callback
    /// </summary>
    /// <example>
    /// <code>
    /// public class WorkerThatRunsOnDOTSLoop : MonoBehaviour
    /// {
    /// 
    ///     EndInitializationCallbackSystem _endInit;
    /// 
    ///     void OnEnable()
    ///     {
    ///         // get a reference to the callback system
    ///         _endInit = World.DefaultGameObjectInjectionWorld.GetOrCreateSystemManaged&lt;EndInitializationCallbackSystem&gt;();
    /// 
    ///         // hook our event up
    ///         _endInit.UpdateHandler += _endInit_UpdateHandler;
    ///     }
    /// 
    ///     void OnDisable()
    ///     {
    ///         // unhook our event
    ///         _endInit.UpdateHandler -= _endInit_UpdateHandler;
    ///     }
    /// 
    ///     void Update()
    ///     {
    /// 
    ///     }
    /// 
    ///     private void _endInit_UpdateHandler( float deltaTime )
    ///     {
    ///         // do work.
    ///     }
    /// }
    /// </code>
    /// </example>
    [UpdateInGroup( typeof(FixedStepSimulationSystemGroup), OrderLast = true )]
    public partial class EndFixedStepSimulationCallbackSystem : SystemBase
    {
        /// <summary>
        /// Holds each subscriber at most once because the add accessor removes before adding.
        /// </summary>
        private Action<float> _update;

        public event Action<float> UpdateHandler
        {
            add
            {
                // Removing first makes a repeated subscription a no-op, so a handler that
                // subscribes twice is still called once per update.
                _update -= value;
                _update += value;
            }
            remove
            {
                _update -= value;
            }
        }

        
        /// <summary>
        /// Keeps the method from being stripped by code stripping, since only the runtime calls it
        /// and no code references it.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            // No callback runs until a FixedDeltaTimeComponentData singleton exists; if none
            // exists, subscribers are skipped for that update.
            if (!SystemAPI.TryGetSingleton(out FixedDeltaTimeComponentData fixedDeltaTime))
                return;

            // Subscribers run on the main thread at the end of the fixed-step group, once per
            // fixed step, so one frame may call them zero or several times.
            _update?.Invoke(
                fixedDeltaTime.DeltaTime
                );
        }

        /// <summary>
        /// Exposes the system's job dependency so outside code can wait on or chain after jobs
        /// scheduled before this point.
        /// </summary>
        public JobHandle PublicDependency => Dependency;
        public void AddJobHandleDependency(JobHandle jobHandle)
        {
            // Merges the new handle into the existing dependency rather than replacing it, so
            // earlier jobs are still waited on.
            Dependency = JobHandle.CombineDependencies(jobHandle, Dependency);
        }
    }

    /// <summary>
    /// When placed in a ComponentSystemGroup system group, will call you each frame when 
    /// the world simulation loop reaches that group to get the update deltaTime via a callback
    /// </summary>
    /// <example>
    /// <code>
    /// public class WorkerThatRunsOnDOTSLoop : MonoBehaviour
    /// {
    /// 
    ///     EndInitializationCallbackSystem _endInit;
    /// 
    ///     void OnEnable()
    ///     {
    ///         // get a reference to the callback system
    ///         _endInit = World.DefaultGameObjectInjectionWorld.GetOrCreateSystemManaged&lt;EndInitializationCallbackSystem&gt;();
    /// 
    ///         // hook our event up
    ///         _endInit.UpdateHandler += _endInit_UpdateHandler;
    ///     }
    /// 
    ///     void OnDisable()
    ///     {
    ///         // unhook our event
    ///         _endInit.UpdateHandler -= _endInit_UpdateHandler;
    ///     }
    /// 
    ///     void Update()
    ///     {
    /// 
    ///     }
    /// 
    ///     private void _endInit_UpdateHandler( float deltaTime )
    ///     {
    ///         // do work.
    ///     }
    /// }
    /// </code>
    /// </example>
    [UpdateInGroup( typeof(SimulationSystemGroup), OrderLast = true )]
    public partial class EndSimulationCallbackSystem : SystemBase
    {
        /// <summary>
        /// Holds each subscriber at most once because the add accessor removes before adding.
        /// </summary>
        private Action<float> _update;

        public event Action<float> UpdateHandler
        {
            add
            {
                // Removing first makes a repeated subscription a no-op, so a handler that
                // subscribes twice is still called once per update.
                _update -= value;
                _update += value;
            }
            remove
            {
                _update -= value;
            }
        }

        
        /// <summary>
        /// Keeps the method from being stripped by code stripping, since only the runtime calls it
        /// and no code references it.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            // Passes the world's frame delta time, not a fixed step, and runs last in the
            // simulation group each frame.
            _update?.Invoke(
                World.Time.DeltaTime
                );
        }
    }

    
    #endregion


    /// <summary>
    /// Static shortcuts for singleton components in the main world, for code that holds no system
    /// or cached query. The overloads without a query build and dispose a temporary query on every
    /// call.
    /// </summary>
    public static class DOTSSingletonHelper
    {
        /// <summary>
        /// The query must match exactly one entity for TryGetSingleton to succeed. Matching several
        /// entities counts as failure here and leads to creating one more.
        /// </summary>
        public static t_Singleton GetOrCreateSingleton<t_Singleton>(this EntityQuery stateQuery) where t_Singleton : unmanaged, IComponentData
        {
            var world = CommonDOTSManager.Instance.GetMainWorld();

            if( stateQuery.TryGetSingleton<t_Singleton>( out t_Singleton singleton) )
            {
                return singleton;
            }

            // A newly created singleton is default-initialized, and the returned value is a copy,
            // not a reference into the entity.
            singleton = new t_Singleton();
            // The entity is named after the component type so it can be found in the entity
            // debugger.
            world.EntityManager.CreateSingleton(singleton, typeof(t_Singleton).Name);

            return singleton;
        }


        public static t_Singleton GetOrCreateSingleton<t_Singleton>() where t_Singleton : unmanaged, IComponentData
        {
            var world = CommonDOTSManager.Instance.GetMainWorld();

            var em = world.EntityManager;

            // The query is built fresh with a temporary allocator and disposed before returning,
            // so nothing is cached between calls.
            var singletonQuery = new EntityQueryBuilder(Allocator.Temp).WithAll<t_Singleton>().Build(em);

            if (!singletonQuery.TryGetSingleton<t_Singleton>(out t_Singleton singleton))
            {
                singleton = new t_Singleton();
                em.CreateSingleton(singleton, typeof(t_Singleton).Name);
            }

            // Disposed on both paths; returning before this line would leak the query.
            singletonQuery.Dispose();

            return singleton;
        }

        public static bool TryGetSingletonRW<t_Singleton>(EntityQuery stateQuery, out RefRW<t_Singleton> singleton ) where t_Singleton : unmanaged, IComponentData
        {
            return stateQuery.TryGetSingletonRW<t_Singleton>(out singleton);
        }

        /// <summary>
        /// RefRW gives writable access to the component inside the chunk. It is only valid until
        /// the next structural change in the world.
        /// </summary>
        public static bool TryGetSingletonRW<t_Singleton>(out RefRW<t_Singleton> singleton) where t_Singleton : unmanaged, IComponentData
        {
            // we use our own, non-cached, entity manager for static access. don't waste time per-system accessing entity managers.
            var world = CommonDOTSManager.Instance.GetMainWorld();
            var em = world.EntityManager;

            // WithAllRW marks the query as a writer, which a read-write singleton access requires.
            var singletonQuery = new EntityQueryBuilder(Allocator.Temp).WithAllRW<t_Singleton>().Build(em);
            bool ret = singletonQuery.TryGetSingletonRW<t_Singleton>(out singleton);
            // Disposing the query does not invalidate the RefRW already obtained, because it
            // points at chunk memory and not at the query.
            singletonQuery.Dispose();
            return ret;
        }

        public static bool TryGetSingleton<t_Singleton>(EntityQuery stateQuery, out t_Singleton singleton) where t_Singleton : unmanaged, IComponentData
        {
            return stateQuery.TryGetSingleton<t_Singleton>(out singleton);
        }

        /// <summary>
        /// Returns a copy of the component; writes to it do not reach the entity.
        /// </summary>
        public static bool TryGetSingleton<t_Singleton>( out t_Singleton singleton ) where t_Singleton : unmanaged, IComponentData
        {
            // we use our own, non-cached, entity manager for static access. don't waste time per-system accessing entity managers.
            var world = CommonDOTSManager.Instance.GetMainWorld();
            var em = world.EntityManager;

            var singletonQuery = new EntityQueryBuilder(Allocator.Temp).WithAll<t_Singleton>().Build(em);
            bool ret = singletonQuery.TryGetSingleton<t_Singleton>(out singleton);
            singletonQuery.Dispose();

            return ret;

        }


        /// <summary>
        /// The entity is returned only when exactly one entity matches.
        /// </summary>
        public static bool TryGetSingletonEntity<t_Singleton>(EntityQuery stateQuery, out Entity entity) where t_Singleton : unmanaged, IComponentData
        {
            return stateQuery.TryGetSingletonEntity<t_Singleton>(out entity);
        }

        public static bool TryGetSingletonEntity<t_Singleton>(out Entity entity) where t_Singleton : unmanaged, IComponentData
        {
            // we use our own, non-cached, entity manager for static access. don't waste time per-system accessing entity managers.
            var world = CommonDOTSManager.Instance.GetMainWorld();
            var em = world.EntityManager;

            var singletonQuery = new EntityQueryBuilder(Allocator.Temp).WithAll<t_Singleton>().Build(em);
            bool ret = singletonQuery.TryGetSingletonEntity<t_Singleton>(out entity);
            singletonQuery.Dispose();
            return ret;
        }

        /// <summary>
        /// Destroys every entity matching the query, not just one, so a query that matches several
        /// entities removes them all.
        /// </summary>
        public static void DestroySingletonEntity<t_Singleton>(EntityQuery stateQuery ) where t_Singleton : unmanaged, IComponentData
        {
            // Lets this run safely during shutdown, when the manager or world may already be gone.
            if (!CommonDOTSManager.HasInstance) 
                return;

            var world = CommonDOTSManager.Instance.GetMainWorld();
            if (world == null) 
                return;

            var em = world.EntityManager;
            em.DestroyEntity(stateQuery);
        }

    }
}
