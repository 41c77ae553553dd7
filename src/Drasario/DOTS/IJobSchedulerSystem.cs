/*
 * Base system that runs registered scheduling callbacks on the main thread at each update.
 * Callbacks keep their registration order. Each one receives the system, schedules work and
 * returns a handle that becomes the system's Dependency, so the next callback can read it through
 * JobDependency and chain onto it.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine.Scripting;

namespace Drasario.DOTS
{
    public abstract class IJobSchedulerSystem : SystemBase
    {
        #region Constants
        const int DELEGATES_INITIAL_CAPACITY = 8;
        #endregion // Constants

        #region Delegates
        public delegate JobHandle JobSchedulerDelegate(IJobSchedulerSystem system);
        #endregion // Delegates

        #region Fields
        public JobHandle JobDependency => base.Dependency;

        private List<JobSchedulerDelegate> _delegates;
        #endregion // Fields

        #region Methods
        [Preserve]
        protected IJobSchedulerSystem()
        {
        }

        /// <summary>
        /// Destroys this instance.
        /// </summary>
        [Preserve]
        protected override void OnDestroy()
        {
            if (_delegates != null)
            {
                _delegates.Clear();
                _delegates = null;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Method called by ECS synchronously on the main thread.
        /// </summary>
        [Preserve]
        protected override void OnUpdate()
        {
            if (_delegates != null)
            {
                // The count is read once, so callbacks registered during this loop first run on
                // the next update; null entries are skipped.
                int delegatesCount = _delegates.Count;
                for (int i = 0; i < delegatesCount; i++)
                {
                    JobSchedulerDelegate jobSchedulerDelegate = _delegates[i];
                    if (jobSchedulerDelegate != null)
                    {
                        Dependency = jobSchedulerDelegate(system: this);
                    }
                }
            }
        }

        public void RegisterToSystem(JobSchedulerDelegate jobSchedulerDelegate)
        {
            if (_delegates == null)
            {
                _delegates = new List<JobSchedulerDelegate>(DELEGATES_INITIAL_CAPACITY);
            }

            // Registering the same delegate again is ignored. Delegates compare equal when they
            // share target and method, so each callback runs at most once per update.
            if (!_delegates.Contains(jobSchedulerDelegate))
            {
                _delegates.Add(jobSchedulerDelegate);
            }
        }

        public void UnregisterFromSystem(JobSchedulerDelegate jobSchedulerDelegate)
        {
            if (_delegates != null)
            {
                // Removes the first match, and does nothing if the delegate was never registered.
                _delegates.Remove(jobSchedulerDelegate);
            }
        }
        #endregion // Methods
    }
}
