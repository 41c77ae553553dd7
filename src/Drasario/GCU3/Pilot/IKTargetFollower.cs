/*
 * Keeps an IK target transform on another transform by copying its world position and rotation
 * every Update while enabled. It is the base that IKSteeringWheelTargetFollower extends through
 * the protected Target and Follow accessors and the virtual Update and Dispose.
 */
using UnityEngine;

namespace Drasario.GCU3.Pilot
{
    public class IKTargetFollower : IIKHandlerModule
    {
        #region Variables

        public bool Enabled { get => _enabled; set => _enabled = value; }

        protected Transform Target { get => _target; }
        private Transform _target = null;

        protected Transform Follow { get => _follow; }
        private Transform _follow = null;

        private bool _enabled = true;

        #endregion

        #region Constructors / Destructor

        public IKTargetFollower(Transform target, Transform follow)
        {
            _target = target;
            _follow = follow;
        }

        public virtual void Dispose()
        {
            _target = null;
            _follow = null;
            // Disabling here makes Update return at its first check after Dispose.
            _enabled = false;
        }

        #endregion

        #region API

        public virtual void Update(float deltaTime)
        {
            if (Enabled == false)
            {
                return;
            }

            if (_target == null || _follow == null)
            {
                return;
            }

            _target.position = _follow.position;
            _target.rotation = _follow.rotation;
        }

        #endregion
    }
}
