/*
 * Queues job-scheduling callbacks from outside code and invokes them once, on the next update of
 * the fixed-step simulation. Each callback receives the system's current Dependency and returns a
 * handle. That handle is folded back into Dependency, so later callbacks in the same update wait
 * on earlier ones.
 */
using System.Collections.Generic;

using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.Dynamics;

using Unity.Entities;
using Unity.Jobs;

using UnityEngine.Scripting;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(PreFixedStepSimulationSystemGroup))]
    public class AiSimulationJobSchedulerSystem : SystemBase
    {
        /// <summary>
        /// Created lazily on the first AddJobCallback call; it stays null until then, and OnUpdate
        /// skips the loop while it is null.
        /// </summary>
        private List<System.Func<JobHandle, JobHandle>> _jobCallbacks;

        [Preserve]
        protected override void OnDestroy()
        {
            if (_jobCallbacks != null)
            {
                _jobCallbacks.Clear();
                _jobCallbacks = null;
            }

            base.OnDestroy();
        }

        [Preserve]
        protected override void OnUpdate()
        {
            if (_jobCallbacks != null)
            {
                int jobCount = _jobCallbacks.Count;

                for (int i = 0; i < jobCount; ++i)
                {
                    // Dependency is passed in and then reassigned, so each callback chains after
                    // every handle returned before it in this loop.
                    Dependency = JobHandle.CombineDependencies(Dependency, _jobCallbacks[i](Dependency));
                }

                // Callbacks added during the loop stay queued for the next update.
                _jobCallbacks.RemoveRange(0, jobCount);
            }
        }

        public void AddJobCallback(System.Func<JobHandle, JobHandle> callback)
        {
            _jobCallbacks ??= new List<System.Func<JobHandle, JobHandle>>();
            _jobCallbacks.Add(callback);
        }
    }
}
