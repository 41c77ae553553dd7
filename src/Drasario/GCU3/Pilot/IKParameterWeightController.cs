/*
 * Drives a Rig's weight from a float parameter of an Animator, copying the parameter's current
 * value into the rig on every Update while Enabled is true, so animation curves can fade the IK in
 * and out.
 */
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace Drasario.GCU3.Pilot
{
    public sealed class IKParameterWeightController : IIKHandlerModule
    {
        #region Variables

        public bool Enabled { get => _enabled; set => _enabled = value; }
        private bool _enabled = true;

        private Rig _rig;
        private Animator _animator;
        private int _parameterHash;

        #endregion

        #region Constructors / Destructor

        public IKParameterWeightController(Rig rig, Animator animator, string parameterName)
        {
            _rig = rig;
            _animator = animator;
            // Hashing once here avoids a string lookup on each Update.
            _parameterHash = Animator.StringToHash(parameterName);
        }

        public void Dispose()
        {
            _rig = null;
            _animator = null;
        }

        #endregion

        #region API

        public void Update(float deltaTime)
        {
            if (!Enabled)
            {
                return;
            }

            _rig.weight = _animator.GetFloat(_parameterHash);
        }

        #endregion
    }
}
