/*
 * Counts collisions reported by each Dynamics that the DynamicsSingleton announces as added, and
 * re-raises every collision to DynamicsCollided subscribers together with a running count.
 * Initialize subscribes to the singleton's add/remove notifications. OnDynamicsAddedOrRemoved then
 * keeps the hash set in step with the Dynamics whose collision handler is attached, so Dispose can
 * detach from each of them. Dynamics added before Initialize runs never produce an add
 * notification here, so they are never tracked.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Physics.Dynamics;
using Unity.Profiling;

namespace Drasario.Vehicle.DOTS
{
    public class CollisionEventDebugger : IDisposable
    {
        private int _collisionCount = 0;

        // All dynamics of that scene
        private HashSet<Dynamics> _dynamicsHashSet = new HashSet<Dynamics>();

        // Events

        private Action<CollisionEventDebugger, int, CollisionEventArgs> _dynamicsCollidedEvent;
         public event Action<CollisionEventDebugger, int, CollisionEventArgs> DynamicsCollided
        {
            add
            {
                // Removing before adding means a handler subscribed twice is still invoked only
                // once per collision.
                _dynamicsCollidedEvent -= value;
                _dynamicsCollidedEvent += value;
            }
            remove => _dynamicsCollidedEvent -= value;
        }

        #region Public

        public void Initialize()
        {
            if (DynamicsSingleton.HasInstance)
            {
                DynamicsSingleton.Instance.AddRemoveDynamicsEventHandler += OnDynamicsAddedOrRemoved;
            }
        }

        public void Dispose()
        {
            // Dropping the delegate detaches every external subscriber at once.
            _dynamicsCollidedEvent = null;

            if(DynamicsSingleton.HasInstance)
            {
                DynamicsSingleton.Instance.AddRemoveDynamicsEventHandler -= OnDynamicsAddedOrRemoved;
            }

            if(_dynamicsHashSet != null)
            {
                foreach (Dynamics dynamics in _dynamicsHashSet)
                {
                    dynamics.CollisionEventHandler -= OnDynamicsCollided;
                }
                _dynamicsHashSet.Clear();
                _dynamicsHashSet = null;
            }
        }

        public void ResetCollisionCount()
        {
            _collisionCount = 0;
        }

        #endregion Public


        #region Private

        private void OnDynamicsAddedOrRemoved(Dynamics dynamics, bool isAdded)
        {
            if (isAdded)
            {
                // Skipping Dynamics already in the set prevents a repeated add notification from
                // attaching the handler twice.
                if(!_dynamicsHashSet.Contains(dynamics))
                {
                    dynamics.CollisionEventHandler += OnDynamicsCollided;
                    _dynamicsHashSet.Add(dynamics);
                }
            }
            else if(_dynamicsHashSet.Contains(dynamics))
            {
                dynamics.CollisionEventHandler -= OnDynamicsCollided;
                _dynamicsHashSet.Remove(dynamics);
            }
        }

        private void OnDynamicsCollided(CollisionEventArgs collisionEventArgs)
        {
            // The counter increments before invoking, so the first collision after construction or
            // ResetCollisionCount is reported as 1.
            _collisionCount++;
            _dynamicsCollidedEvent?.Invoke(this, _collisionCount, collisionEventArgs);
        }

        #endregion Private
    }
}
