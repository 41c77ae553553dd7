/*
 * Holds callbacks that schedule jobs from a given job handle and runs them on each update.
 * Callbacks added with AddJobCallback run on the next OnUpdate, and that update waits for their
 * jobs. Callbacks added with AddNextUpdateJobCallback are moved into the run queue only after the
 * current ones finish, so they run one update later. Both lists are created on first add and
 * cleared on destroy.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>
    /// Callback system for hooking into jobs.
    /// </summary>
    [UpdateInGroup(typeof(RacingLineSystemGroup))]
    public class RacingLineCallbackSystem : SystemBase
    {
        [NotNull]
        private List<Func<JobHandle, JobHandle>> _nextUpdateJobCallbacks = null;

        [NotNull]
        private List<Func<JobHandle, JobHandle>> _jobCallbacks = null;

        [UnityEngine.Scripting.Preserve]
        public RacingLineCallbackSystem()
        {
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnDestroy()
        {
            if (_jobCallbacks != null)
            {
                _jobCallbacks.Clear();
                _jobCallbacks = null;
            }

            if (_nextUpdateJobCallbacks != null)
            {
                _nextUpdateJobCallbacks.Clear();
                _nextUpdateJobCallbacks = null;
            }
            
            base.OnDestroy();
        }
        
        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            if (_jobCallbacks != null)
            {
                int count = _jobCallbacks.Count;
                for (int i = 0; i < count; i++)
                {
                    // Each callback gets the handle built from all earlier ones; with callbacks A
                    // and B, A receives D and returns a, then B receives Combine(D, a).
                    Dependency = JobHandle.CombineDependencies(Dependency, _jobCallbacks[i](Dependency));
                }
                if (count != 0)
                {
                    // Blocks until every job scheduled this update has finished.
                    Dependency.Complete();
                }
                // Removes only the callbacks that ran, so any added by a callback during the loop
                // stay queued for the next update.
                _jobCallbacks.RemoveRange(0, count);
            }

            // Runs after the loop above, so these callbacks wait until the following update.
            if (_nextUpdateJobCallbacks != null && _nextUpdateJobCallbacks.Count > 0)
            {
                foreach (var c in _nextUpdateJobCallbacks)
                {
                    AddJobCallback(c);
                }
                _nextUpdateJobCallbacks.Clear();
            }
        }
        
        public void AddJobCallback([NotNull] Func<JobHandle, JobHandle> callback)
        {
            if (_jobCallbacks == null)
            {
                _jobCallbacks = new List<Func<JobHandle, JobHandle>>();
            }

            _jobCallbacks.Add(callback);
        }
        
        public void AddNextUpdateJobCallback([NotNull] Func<JobHandle, JobHandle> callback)
        {
            if (_nextUpdateJobCallbacks == null)
            {
                _nextUpdateJobCallbacks = new List<Func<JobHandle, JobHandle>>();
            }

            _nextUpdateJobCallbacks.Add(callback);
        }
    }
}
