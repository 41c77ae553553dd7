/*
 * Activates one list of GameObjects and deactivates another, either right away or after a delay,
 * when triggered by its own enable or disable or by the public methods. Delayed work runs as a
 * coroutine, which Unity only starts on an active object. When the object is inactive, the request
 * is stored in a pending flag and started in the next OnEnable.
 */
using System.Collections;
using UnityEngine;

namespace Drasario.Core
{
    public class ObjectActivator : MonoBehaviour
    {
        [SerializeField] private GameObject[] _objectsToActivate;
        [SerializeField] private GameObject[] _objectsToDeactivate;
        [SerializeField] private float _activateDelay;
        [SerializeField] private float _deactivateDelay;
        [SerializeField] private bool _startActivationOnEnable;
        [SerializeField] private bool _startActivationOnDisable;
        [SerializeField] private bool _startDeactivationOnEnable;
        [SerializeField] private bool _startDeactivationOnDisable;

        /// <summary>
        /// These flags are set only when a delayed request arrives while the object is inactive,
        /// and each is cleared when its coroutine starts.
        /// </summary>
        private bool _isPendingActivationCoroutine;
        private bool _isPendingDeactivationCoroutine;

        protected void OnEnable()
        {
            if (_startActivationOnEnable)
            {
                ActivateObjects();
            }
            if (_startDeactivationOnEnable)
            {
                DeactivateObjects();
            }

            // Immediate triggers run before pending requests, and a pending request runs at most
            // once however many times it was requested while inactive.
            if(_isPendingActivationCoroutine)
            {
                _isPendingActivationCoroutine = false;
                StartCoroutine(ActivateObjectsCoroutine());
            }
            if(_isPendingDeactivationCoroutine)
            {
                _isPendingDeactivationCoroutine = false;
                StartCoroutine(DeactivateObjectsCoroutine());
            }
        }

        /// <summary>
        /// If a delay is set and activeInHierarchy is already false at this point, the request does
        /// not run now and becomes pending until the next enable.
        /// </summary>
        protected void OnDisable()
        {
            if (_startActivationOnDisable)
            {
                ActivateObjects();
            }
            if (_startDeactivationOnDisable)
            {
                DeactivateObjects();
            }
        }

        public void ActivateObjects()
        {
            // A delay of zero or less applies the change at once; a positive delay returns without
            // touching any object.
            if (_activateDelay > 0.0f)
            {
                // Coroutines stop when this GameObject is deactivated, and a stopped coroutine is
                // not marked pending again.
                if (gameObject.activeInHierarchy)
                {
                    StartCoroutine(ActivateObjectsCoroutine());
                }
                else
                {
                    _isPendingActivationCoroutine = true;
                }
                return;
            }

            for (int i = 0; i < _objectsToActivate.Length; i++)
            {
                _objectsToActivate[i].SetActive(true);
            }
        }

        public void DeactivateObjects()
        {
            if(_deactivateDelay > 0.0f)
            {
                if (gameObject.activeInHierarchy)
                {
                    StartCoroutine(DeactivateObjectsCoroutine());
                }
                else
                {
                    _isPendingDeactivationCoroutine = true;
                }
                return;
            }

            for (int i = 0; i < _objectsToDeactivate.Length; i++)
            {
                _objectsToDeactivate[i].SetActive(false);
            }
        }

        private IEnumerator ActivateObjectsCoroutine()
        {
            // WaitForSeconds uses scaled time; with a delay of 0.5 the objects activate about half
            // a second later, and each call starts its own coroutine.
            yield return new WaitForSeconds(_activateDelay);
            for (int i = 0; i < _objectsToActivate.Length; i++)
            {
                _objectsToActivate[i].SetActive(true);
            }
        }

        private IEnumerator DeactivateObjectsCoroutine()
        {
            // Same pattern as activation, but timed by _deactivateDelay.
            yield return new WaitForSeconds(_deactivateDelay);
            for (int i = 0; i < _objectsToDeactivate.Length; i++)
            {
                _objectsToDeactivate[i].SetActive(false);
            }
        }
    }
}
