/*
 * Shakes a RectTransform around its resting anchored position for a short time. Awake records the
 * rest position. Each trigger stops any running shake and starts a coroutine that offsets the
 * target every frame by an amount scaled through an intensity curve over normalized time, then
 * snaps the target back. The parameterless trigger uses the serialized settings and circular
 * motion, while the overload takes duration, amplitude and curve and jitters randomly.
 */
using System.Collections;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class UIShakeController : MonoBehaviour
    {
        [SerializeField] private RectTransform _target;
        [SerializeField] private float _amplitude = 10f;
        [SerializeField] private float _frequency = 25f;
        [SerializeField] private float _duration = 0.3f;
        /// <summary>
        /// The default curve runs from 1 at the start to 0 at the end, so the shake fades out.
        /// </summary>
        [SerializeField] private AnimationCurve _intensityCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);

        /// <summary>
        /// Captured once in Awake, so later moves of the target by other code are not picked up,
        /// and every shake returns the target to this position.
        /// </summary>
        private Vector3 _originalPosition;
        private Coroutine _shakeCoroutine;
        /// <summary>
        /// Mirrors the enabled state; triggers while disabled are ignored.
        /// </summary>
        private bool _isActive;

        private void Awake()
        {
            if (_target == null) _target = GetComponent<RectTransform>();
            _originalPosition = _target.anchoredPosition3D;
        }

        private void OnEnable()
        {
            _isActive = true;
        }

        private void OnDisable()
        {
            _isActive = false;
        }

        public void TriggerShake()
        {
            if (!_isActive) return;

            // Stopping the previous shake keeps two coroutines from writing the target at once;
            // the new one restarts its timer at zero around the original position.
            if (_shakeCoroutine != null)
            {
                StopCoroutine(_shakeCoroutine);
            }
            _shakeCoroutine = StartCoroutine(ShakeCoroutine());
        }

        public void TriggerShake(float duration, float amplitude, AnimationCurve intensityCurve)
        {
            if (!_isActive) return;

            if (_shakeCoroutine != null)
            {
                StopCoroutine(_shakeCoroutine);
            }
            _shakeCoroutine = StartCoroutine(ShakeCoroutine(duration, amplitude, intensityCurve));
        }

        private IEnumerator ShakeCoroutine()
        {
            float timer = 0f;

            // With _duration at 0, the loop is skipped and the target is reset at once.
            while (timer < _duration)
            {
                float normalizedTime = timer / _duration;
                float intensity = _intensityCurve.Evaluate(normalizedTime);

                // Sine and cosine of the same angle trace a circle of radius amplitude times
                // intensity. For example, timer 0.1 and frequency 25 give an angle of 2.5 rad;
                // with amplitude 10 and intensity 1, the offset is about (5.98, -8.01).
                float offsetX = Mathf.Sin(timer * _frequency) * _amplitude * intensity;
                float offsetY = Mathf.Cos(timer * _frequency) * _amplitude * intensity;

                _target.anchoredPosition3D = _originalPosition + new Vector3(offsetX, offsetY, 0f);

                // Unscaled time keeps the shake running when Time.timeScale is 0.
                timer += Time.unscaledDeltaTime;
                yield return null;
            }

            _target.anchoredPosition3D = _originalPosition;
            _shakeCoroutine = null;
        }

        private IEnumerator ShakeCoroutine(float duration, float amplitude, AnimationCurve intensityCurve)
        {
            float timer = 0f;

            while (timer < duration)
            {
                // A new random point inside the unit circle each frame makes the offsets jump
                // around instead of circling, with a length of at most amplitude times intensity.
                Vector2 direction = Random.insideUnitCircle;
                float normalizedTime = timer / duration;
                float intensity = intensityCurve.Evaluate(normalizedTime);

                float offsetX = direction.x * amplitude * intensity;
                float offsetY = direction.y * amplitude * intensity;

                _target.anchoredPosition3D = _originalPosition + new Vector3(offsetX, offsetY, 0f);

                timer += Time.unscaledDeltaTime;
                yield return null;
            }

            _target.anchoredPosition3D = _originalPosition;
            _shakeCoroutine = null;
        }
    }
}
