/*
 * Drives a CanvasGroup icon's alpha each frame from two factors: a base alpha that a coroutine
 * eases toward 1 or 0, and, while angle fading is on, a view-angle factor. That factor comes from
 * the main camera's position and facing relative to a target transform and direction set through
 * SetTargets. Enabling the component starts an ease-in and disabling it stops any running ease.
 * Nothing is written to the icon until a target has been set.
 */
using Drasario.Common;
using Drasario.Game.Camera;
using System.Collections;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public class ARIconFader : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _icon;
        [SerializeField] private float _startFadeAngle = 25;
        [SerializeField] private float _endFadeAngle = 45;
        [SerializeField, Range(0, 1)] private float _endLerpTreshold;
        /// <summary>
        /// Base alpha before the angle factor is applied; only LerpAlpha changes it, so it starts
        /// at 0 and rises once OnEnable runs FadeIn.
        /// </summary>
        private float _globalAlpha = 0;
        private Coroutine _fadeCoroutine = null;
        private Transform _targetTransform = null;
        private bool _canFade = true;
        private Vector3 _targetDirection = Vector3.zero;

        protected void OnEnable()
        {
            FadeIn();
        }

        protected void OnDisable()
        {
            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
                _fadeCoroutine = null;
            }
        }

        protected void Update()
        {
            // The base alpha is read before any fade call below, so a fade started this frame only
            // shows from the next frame.
            float alpha = _globalAlpha;

            // If we dont have a target, dont update the alpha
            if (_targetTransform == null)
            {
                return;
            }

            // If we want to fade the icon based on the look angle, call specific fct
            // Else use the alpha set when we enabled the component
            if (_canFade)
            {
                alpha *= ComputeAlphaFromAngle();
            }
            else
            {
                UnityEngine.Camera cam = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.MainCamera;
                float dot = Vector3Extensions.DotProduct(_targetTransform.transform.position - cam.transform.position, -_targetDirection);

                // Without angle fading, the icon eases out when the target lies behind the camera
                // relative to the reversed target direction, and eases back in otherwise; the
                // exact comparisons with 1 and 0 keep a new ease from starting while the base
                // alpha is anywhere in between.
                if (dot < 0 && _globalAlpha == 1)
                {
                    FadeOut();
                }
                else if (dot >= 0 && _globalAlpha == 0)
                {
                    FadeIn();
                }
            }

            SetAlpha(alpha);
        }

        public float ComputeAlphaFromAngle()
        {
            UnityEngine.Camera cam = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.MainCamera;
            if (cam == null)
            {
                return 1;
            }

            // A positive dot product means the camera faces along the target's world-space
            // direction rather than against it, and the icon is then hidden entirely.
            float dot = Vector3Extensions.DotProduct(cam.transform.forward, _targetTransform.TransformDirection(_targetDirection));
            if (dot > 0)
            {
                return 0;
            }
            // Return the value used to modify alpha
            // 0 = same look angle as the elem target
            // 1 = non fading angle
            float targetAngle = Vector3.Angle(_targetTransform.position - cam.transform.position, -_targetTransform.TransformDirection(_targetDirection));
            float range = _endFadeAngle - _startFadeAngle;
            float delta = targetAngle - _startFadeAngle;
            // Maps the angle linearly: at or below _startFadeAngle the factor is 1, and at or
            // above _endFadeAngle it is 0; with the defaults 25 and 45, an angle of 35 gives 1 -
            // 10/20 = 0.5.
            return Mathf.Clamp01(1 - delta / range);
        }

        public void SetAlpha(float alpha)
        {
            if (_icon != null)
            {
                _icon.alpha = alpha;
            }
        }

        public void FadeIn()
        {
            // Stopping the previous ease first keeps two coroutines from pulling the base alpha in
            // opposite directions.
            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
                _fadeCoroutine = null;
            }

            _fadeCoroutine = StartCoroutine(LerpAlpha(1));
        }

        public void FadeOut()
        {
            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
                _fadeCoroutine = null;
            }

            _fadeCoroutine = StartCoroutine(LerpAlpha(0));
        }

        public void SetTargets(Transform targetTransform, Vector3 targetDirection)
        {
            _targetTransform = targetTransform;
            _targetDirection = targetDirection;
        }

        /// <summary>
        /// Each frame moves the base alpha halfway to the target, so the speed depends on frame
        /// rate; from 0 toward 1 with a threshold of 0.1 it goes 0.5, 0.75, 0.875, 0.9375 and stops
        /// there, because the remaining gap is now below the threshold.
        /// </summary>
        public IEnumerator LerpAlpha(float targetAlpha)
        {
            while (Mathf.Abs(_globalAlpha - targetAlpha) > _endLerpTreshold)
            {
                _globalAlpha = Mathf.Lerp(_globalAlpha, targetAlpha, 0.5f);
                yield return null;
            }
        }
    }
}
