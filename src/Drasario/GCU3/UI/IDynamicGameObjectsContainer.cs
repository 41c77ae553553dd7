/*
 * Keeps a growing pool of prefab instances under a container RectTransform and binds them to a
 * data list. SetGameObjectsList first creates instances until the pool is as long as the list. It
 * then activates the first N instances and passes each its data item through
 * IInitializableGameObject, and deactivates the remaining ones. Surplus instances are only
 * deactivated and kept for later calls, not destroyed. HideGameObjects deactivates the whole pool.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public abstract class IDynamicGameObjectsContainer<T_GameObject, T_InitializationData> : MonoBehaviour 
        where T_GameObject : MonoBehaviour
    {
        [SerializeField] private RectTransform _gameObjectsContainer;
        
        [SerializeField] private GameObject _gameObjectPrefab;

        /// <summary>
        /// Pool of instances; index i shows dataList[i]. The list only ever grows.
        /// </summary>
        private List<T_GameObject> _gameObjectsList = new List<T_GameObject>();

        /// <summary>
        /// Hide all generated objects including the ones for the currently hidden elements
        /// </summary>
        public void HideGameObjects()
        {
            int gameObjectsListCount = _gameObjectsList.Count;
            for (int i = 0; i < gameObjectsListCount; i++)
            {
                MonoBehaviour carouselGameObject = _gameObjectsList[i];

                if (carouselGameObject == null)
                {
                    continue;
                }
                
                carouselGameObject.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Display a list on game objects
        /// </summary>
        public void SetGameObjectsList(in IReadOnlyList<T_InitializationData> dataList)
        {
            // The pool size is read before growing it, so the disable loop covers only instances
            // that already existed. With a pool of 5 and a list of 3, items 0 to 2 are shown and 3
            // to 4 hidden. With a pool of 2 and a list of 4, two are created, all four are shown
            // and the disable loop does not run.
            int maxGameObjectCountToDisable = _gameObjectsList.Count;
            int gameObjectsToCreateCount = dataList.Count;
            
            CreateNeededGameObjects(in gameObjectsToCreateCount);

            for (int i = 0; i < gameObjectsToCreateCount; i++)
            {
                T_GameObject gameObject = _gameObjectsList[i];
                gameObject.gameObject.SetActive(true);

                T_InitializationData dataVehicle = dataList[i];

                // The initializer is looked up on every call; an instance without one is only
                // activated.
                var inititalizableComponent = gameObject.GetComponent<IInitializableGameObject<T_InitializationData>>();
                inititalizableComponent?.Initialize(in dataVehicle);
            }

            for (int i = gameObjectsToCreateCount; i < maxGameObjectCountToDisable; i++)
            {
                MonoBehaviour gameObject = _gameObjectsList[i];

                if (gameObject == null)
                {
                    continue;
                }

                gameObject.gameObject.SetActive(false);
            }
        }
        
        /// <summary>
        /// The count is passed by read-only reference.
        /// </summary>
        private void CreateNeededGameObjects(in int datasCount)
        {
            int gameObjectsListCount = _gameObjectsList.Count;
            for (int i = gameObjectsListCount; i < datasCount; i++)
            {
                CreateNewGameObject();
            }
        }

        private T_GameObject CreateNewGameObject()
        {
            if (_gameObjectPrefab == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("GameObjectPrefab is null ! Can't fill with new Objects.");
                return null;
            }

            GameObject go = Instantiate(_gameObjectPrefab);

            // Passing false for worldPositionStays keeps the prefab's local RectTransform values
            // under the new parent instead of preserving its world position.
            go.transform.SetParent(_gameObjectsContainer, false);
            T_GameObject carouselGameObject = go.GetComponent<T_GameObject>();
            if (carouselGameObject == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(
                    $"GameObjectPrefab doesn't contain component of type {typeof(T_GameObject)}");
                return null;
            }

            _gameObjectsList.Add(carouselGameObject);
            return carouselGameObject;
        }
        
        /// <summary>
        /// Only releases the list; the instances themselves are not destroyed here.
        /// </summary>
        protected virtual void OnDestroy()
        {
            if (_gameObjectsList != null)
            {
                _gameObjectsList.Clear();
                _gameObjectsList = null;
            }
        }
        
    }
}
