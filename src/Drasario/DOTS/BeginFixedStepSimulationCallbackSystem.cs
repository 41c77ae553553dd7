using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.DOTS
{
    /// <summary>
    /// A system that runs update callbacks and schedules jobs with job handles at the beginning of the fixed step
    /// simulation system group.
    /// </summary>
    
    [UpdateAfter(typeof(BeginFixedStepSimulationEntityCommandBufferSystem))]
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup), OrderFirst = true)]
    public partial class BeginFixedStepSimulationCallbackSystem : SystemBase
    {
        #region Delegates and Handles
        private Action<float> _update;
        private List<Func<JobHandle, JobHandle>> _jobCallbacks;
        #endregion

        #region Properties and Events
        public JobHandle PublicDependency { get { return Dependency; } }

        /// <summary>
        /// Handlers get the fixed delta time from the singleton, not the frame delta time.
        /// </summary>
        public event Action<float> UpdateHandler
        {
            add
            {
                // Remove first so a handler is never registered twice.
                _update -= value;
                _update += value;
            }
            remove
            {
                _update -= value;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// What to do if this system is destroyed.
        /// 
        /// Empties any previously added callbacks to reset the system for future use.
        /// </summary>
        
        protected override void OnDestroy()
        {
            _update = null;
            if (_jobCallbacks != null)
            {
                _jobCallbacks.Clear();
                _jobCallbacks = null;
            }
            base.OnDestroy();
        }

        
        protected override void OnUpdate()
        {
            // With no FixedDeltaTimeComponentData singleton the whole step is skipped; job
            // callbacks stay queued until a later step.
            if (!SystemAPI.TryGetSingleton(out FixedDeltaTimeComponentData fixedDeltaTime))
            {
                return;
            }

            if (_update != null)
            {
                _update(fixedDeltaTime.DeltaTime);
            }

            if (_jobCallbacks != null)
            {
                // The count is taken once, so a callback added during this loop is not run this
                // step and is kept for the next step.
                int callbackCount = _jobCallbacks.Count;
                for (int i = 0; i < callbackCount; i++)
                {
                    // Each callback gets the dependency built so far, so callbacks run in the
                    // order they were added.
                    Dependency = JobHandle.CombineDependencies(Dependency, _jobCallbacks[i](Dependency));
                }

                // Job callbacks are one-shot: each runs on a single step and must be added again
                // to run on the next.
                _jobCallbacks.RemoveRange(0, callbackCount);
            }
        }

        public void AddJobCallback(Func<JobHandle, JobHandle> callback)
        {
            if (_jobCallbacks == null)
            {
                _jobCallbacks = new List<Func<JobHandle, JobHandle>>();
            }

            _jobCallbacks.Add(callback);
        }

        /// <summary>
        /// The handle is joined into Dependency, so jobs scheduled by this system afterwards wait
        /// for it.
        /// </summary>
        public void AddJobHandleDependency(JobHandle jobHandle)
        {
            Dependency = JobHandle.CombineDependencies(jobHandle, Dependency);
        }
        #endregion
    }
}
