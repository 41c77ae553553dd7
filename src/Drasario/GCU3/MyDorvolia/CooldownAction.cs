/*
 * Counts a serialized duration down in frame time once StartCooldown is called, then stops and
 * runs the callback it was given. Other components read IsRunning to ignore actions while the
 * count is active.
 */
using UnityEngine;
using System;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class CooldownAction : MonoBehaviour
    {
        [SerializeField]
        private float _cooldownInS = 1.0f;

        private bool _isRunning;
        internal bool IsRunning => _isRunning;

        private float _currentCooldown = 1.0f;

        private Action _onCooldownEndedAction;

        internal void StartCooldown(Action onCooldownEnded = null)
        {
            _isRunning = true;
            // A restart in mid-count goes back to the full duration and replaces any pending
            // callback.
            _currentCooldown = _cooldownInS;
            _onCooldownEndedAction = onCooldownEnded;
        }

        private void OnDestroy()
        {
            _onCooldownEndedAction = null;
        }

        private void Update()
        {
            if (_isRunning)
            {
                var deltaTime = Time.deltaTime;
                // With 1 s and 0.4 s frames the count goes 0.6, 0.2, -0.2, so it ends on the third
                // frame. A zero or negative duration ends on the first Update after the start.
                _currentCooldown -= deltaTime;
                if (_currentCooldown <= 0)
                {
                    _isRunning = false;
                    _onCooldownEndedAction?.Invoke();
                }
            }
        }
    }
}
