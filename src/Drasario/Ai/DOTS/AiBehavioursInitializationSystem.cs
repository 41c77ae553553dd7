/*
 * Runs queued job-scheduling callbacks once per update within the AI synchronization group,
 * between the two AI command buffer systems. Callers queue callbacks with AddJobCallback or
 * AddJobsCallback for the next update, or with AddNextUpdateJobCallback for the update after that;
 * each callback receives a dependency handle and returns the handle of the work it scheduled.
 * OnUpdate chains and completes all pending callbacks, then moves the deferred ones into the
 * pending list.
 */
using System.Collections.Generic;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine.Scripting;
using JobHandle = Unity.Jobs.JobHandle;

namespace Drasario.Ai.DOTS {
    [UpdateInGroup(typeof(AiSynchronizationSystemGroup))]
    [UpdateAfter(typeof(AiBehavioursEntityCommandBufferSystem))]
    [UpdateBefore(typeof(AiBehavioursEndInitializationCommandBufferSystem))]
    public class AiBehavioursInitializationSystem : SystemBase {
        private List<System.Func<JobHandle, JobHandle>> _jobCallbacks;
        private List<System.Func<JobHandle, JobHandle>> _nextUpdateJobCallbacks;

        [Preserve]
        public AiBehavioursInitializationSystem() { }

        [Preserve]
        protected override void OnDestroy() {
            if (null != _jobCallbacks) {
                _jobCallbacks.Clear();
                _jobCallbacks = null;
            }

            if (null != _nextUpdateJobCallbacks) {
                _nextUpdateJobCallbacks.Clear();
                _nextUpdateJobCallbacks = null;
            }

            base.OnDestroy();
        }

        [Preserve]
        protected override void OnUpdate() {
            if (null != _jobCallbacks) {
                int jobCount = _jobCallbacks.Count;

                for (int i = 0; i < jobCount; ++i) {
                    // Each callback receives the handle accumulated so far, so it runs after
                    // earlier callbacks' work. Combining keeps that chain even if a callback
                    // returns an unrelated handle.
                    Dependency = JobHandle.CombineDependencies(Dependency, _jobCallbacks[i](Dependency));
                }

                if (jobCount != 0) {
                    // Forces all scheduled work to finish within this update. It is skipped when
                    // no callback ran.
                    Dependency.Complete();
                }

                // Only the callbacks counted before the loop are removed, so any added while the
                // loop ran wait for the next update.
                _jobCallbacks.RemoveRange(0, jobCount);
            }

            // Deferred callbacks are promoted only after the pending ones ran, so they execute on
            // the following update.
            if (null != _nextUpdateJobCallbacks && _nextUpdateJobCallbacks.Count > 0) {
                foreach (var callback in _nextUpdateJobCallbacks) {
                    AddJobCallback(callback);
                }

                _nextUpdateJobCallbacks.Clear();
            }
        }

        public void AddJobCallback(System.Func<JobHandle, JobHandle> callback) {
            if (null == _jobCallbacks) {
                _jobCallbacks = new List<System.Func<JobHandle, JobHandle>>();
            }

            _jobCallbacks.Add(callback);
        }

        public void AddJobsCallback(params System.Func<JobHandle, JobHandle>[] callback) {
            if (null == _jobCallbacks) {
                _jobCallbacks = new List<System.Func<JobHandle, JobHandle>>();
            }

            _jobCallbacks.AddRange(callback);
        }


        public void AddNextUpdateJobCallback(System.Func<JobHandle, JobHandle> callback) {
            if (null == _nextUpdateJobCallbacks) {
                _nextUpdateJobCallbacks = new List<System.Func<JobHandle, JobHandle>>();
            }

            _nextUpdateJobCallbacks.Add(callback);
        }
    }
}
