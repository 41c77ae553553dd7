/*
 * Each time it is enabled, randomly decides whether to deactivate another GameObject, then does so
 * at once or after a random delay. A pending delayed deactivation is tied to a
 * CancellationTokenSource. OnDisable cancels it, so disabling this component before the delay ends
 * leaves the target active.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Core;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Drasario.GCU3.Tools
{
    public sealed class GameObjectDeactivator : MonoBehaviour
    {
        #region Fields

        [Tooltip("Chance to effectively deactivate other GameObject. 0.0f means never, 1.0f means always")]
        [SerializeField, Range(0.0f, 1.0f)]
        private float _chanceToDeactivate = 0.5f;

        [Tooltip("If chose to deactivate, delay before doing so, in seconds")]
        [SerializeField, MinMax(0.0f, float.MaxValue)]
        private Vector2 _delayBeforeDeactivation = Vector2.zero;

        [Tooltip("Other GameObject requiring deactivation each time this component is enabled")]
        [SerializeField]
        private GameObject _gameObjectToDeactivate;

        private CancellationTokenSource _cancellationTokenSource;

        #endregion

        #region MonoBehaviour

        private void OnEnable()
        {
            // Nothing to do when the target is missing or already inactive itself.
            if (_gameObjectToDeactivate == null || !_gameObjectToDeactivate.activeSelf)
                return;

            // Proceeds only when the roll is below the chance: with 0.3, rolls under 0.3 go on.
            if (Random.Range(0.0f, 1.0f) >= _chanceToDeactivate)
                return;

            float delay = Random.Range(_delayBeforeDeactivation.x, _delayBeforeDeactivation.y);
            // A delay range of (0, 0) always takes this immediate path.
            if (delay < float.Epsilon)
            {
                _gameObjectToDeactivate.SetActive(false);
                return;
            }

            _cancellationTokenSource = new CancellationTokenSource();
            DeactivateAfterDelay(delay, _cancellationTokenSource.Token);
        }

        private void OnDisable()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        #endregion

        #region Routines

        private async Task DeactivateAfterDelay(float delayInSeconds, CancellationToken token)
        {
            try
            {
                // Seconds become whole milliseconds, truncated: 1.2345 s waits 1234 ms.
                await Task.Delay((int)(delayInSeconds * 1000), token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from OnDisable ends the routine without deactivating.
                return;
            }

            // Unity's null check also covers a target destroyed during the wait.
            if (_gameObjectToDeactivate != null)
                _gameObjectToDeactivate.SetActive(false);
        }

        #endregion
    }
}
