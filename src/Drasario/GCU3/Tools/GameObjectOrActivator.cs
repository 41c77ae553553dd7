/*
 * Keeps every GameObject in its array active while at least one registrant is recorded, and
 * inactive once none remain. Each registration call adds or removes an object in a Preventer and
 * immediately refreshes all targets. After OnDestroy deletes the Preventer, further calls do
 * nothing.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.Tools
{
    public sealed class GameObjectOrActivator : MonoBehaviour
    {
        #region Fields

        [SerializeField]
        private GameObject[] _gameObjectsArray = new GameObject[0];

        private Preventer<object> _preventer = new Preventer<object>();

        #endregion

        #region Methods

        /// <summary>
        /// [Preserve] keeps code stripping from removing these methods, which nothing here calls
        /// directly.
        /// </summary>
        [Preserve]
        public void RegisterActivation(GameObject obj)
        {
            if (_preventer == null)
                return;

            _preventer.Add(obj);
            RefreshActivation();
        }

        [Preserve]
        public void UnregisterActivation(GameObject obj)
        {
            if (_preventer == null)
                return;

            _preventer.Remove(obj);
            RefreshActivation();
        }

        #endregion

        #region MonoBehaviour

        private void OnDestroy()
        {
            if (_preventer != null)
            {
                ((IPreventer<object>)_preventer).Delete();
                _preventer = null;
            }
        }

        #endregion

        #region Routines

        private void RefreshActivation()
        {
            var isToBeActivated = !((IPreventer<object>)_preventer).IsEmpty();
            var arrayLength = _gameObjectsArray.Length;

            for (var i = 0; i < arrayLength; i++)
            {
                // Null entries in the array are skipped.
                _gameObjectsArray[i]?.SetActive(isToBeActivated);
            }
        }

        #endregion
    }
}
