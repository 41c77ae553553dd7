/*
 * Switches the photo mode scene between environment prefabs listed in settings, with at most one
 * instance active at a time. Init finds the save and UI modules. UI environment choices switch by
 * list index, and loaded preset data switches by name. Instances are created lazily, cached by
 * index and hidden rather than destroyed, so returning to an environment reactivates its old
 * object. Dispose unsubscribes and destroys every cached instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeEnvironmentLoaderModule : IPhotoModeModule
    {
        List<PhotoModeEnvironment> _environments;
        GameObject _currentInstantiatedEnvironmentObject;
        PhotoModeEnvironment _currentEnvironment;
        /// <summary>
        /// Created instances keyed by list index; entries are only added while the module is alive.
        /// </summary>
        Dictionary<int, GameObject> _environmentsInstantiated;
        Transform _spawnTransform;
        PhotoModeUIManager _photoModeUIManager;
        PhotoModeSaveModule _photoModeSaveModule;
        PhotoModeUIModule _uiModule;

        public PhotoModeEnvironmentLoaderModule(PhotoMode photoMode, PhotoModeEnvironmentLoaderModuleSettings environmentLoaderSettings) : base(photoMode)
        {
            _environments = environmentLoaderSettings.Environments;
            // Throws if the settings list is empty. The first entry counts as current before
            // anything is instantiated, so no object exists yet.
            _currentEnvironment = _environments[0];
        }

        public List<PhotoModeEnvironment> Environments => _environments;
        public PhotoModeEnvironment CurrentEnvironment => _currentEnvironment;
        public GameObject CurrentEnvironmentObject => _currentInstantiatedEnvironmentObject;
        public Transform SpawnTransform { get => _spawnTransform; set => _spawnTransform = value; }


        public override void Init()
        {
            _spawnTransform = _photoMode.GameObjectSpawnTransform;
            _environmentsInstantiated = new Dictionary<int, GameObject>();

            // The subscriptions below use both modules, so both lookups must succeed for Init to
            // complete.
            _photoMode.TryGetModuleOfType(out _photoModeSaveModule);
            _photoMode.TryGetModuleOfType(out _uiModule);

            _uiModule.PrefabInstantiated += OnUIManagerPrefabLoaded;
            _photoModeSaveModule.PhotoModePresetDataLoaded.AddListener(OnDataLoaded);
        }

        public override void Dispose()
        {
            _uiModule.PrefabInstantiated -= OnUIManagerPrefabLoaded;
            _photoModeSaveModule.PhotoModePresetDataLoaded.RemoveListener(OnDataLoaded);
            // The UI manager is only set once its prefab has been instantiated, hence the
            // null-conditional call.
            _photoModeUIManager?.EnvironmentChosenEvent.RemoveListener(OnEnvironmentChosen);

            foreach (var environmentInstantiated in _environmentsInstantiated)
            {
                Object.Destroy(environmentInstantiated.Value);
            }

            _environments = null;
            _environmentsInstantiated?.Clear();
            _environmentsInstantiated = null;
            _currentInstantiatedEnvironmentObject = null;
            _currentEnvironment = null;
            _spawnTransform = null;
            _photoModeUIManager = null;
            _photoMode = null;
            _photoModeSaveModule = null;
        }

        private void SwitchEnvironment(int index)
        {
            _currentEnvironment = _environments[index];

            // Hides the previous instance instead of destroying it so it can be reused from the
            // cache.
            if (_currentInstantiatedEnvironmentObject != null)
            {
                _currentInstantiatedEnvironmentObject.SetActive(false);
            }

            GameObject instantiatedObject = null;
            // Example: switching to 0, then 2, then 0 instantiates twice; the third call
            // reactivates the cached index 0 object.
            if (_environmentsInstantiated.ContainsKey(index))
            {
                instantiatedObject = _environmentsInstantiated[index];
                instantiatedObject.SetActive(true);
                _currentInstantiatedEnvironmentObject = instantiatedObject;
            }
            else
            {
                instantiatedObject = GameObject.Instantiate(_currentEnvironment.Prefab, _spawnTransform);
                _environmentsInstantiated.Add(index, instantiatedObject);
                _currentInstantiatedEnvironmentObject = instantiatedObject;
            }

            var environmentSpawnTransform = instantiatedObject.GetComponent<PhotoModeEnvironmentGraphics>().SpawnTransform;
        }

        private void SwitchEnvironment(string environmentName)
        {
            // Does nothing when the name is already current or matches no entry; the first entry
            // with that name wins.
            if (environmentName != _currentEnvironment.Name)
            {
                int environmentsCount = _environments.Count;
                for (int i = 0; i < environmentsCount; i++)
                {
                    if (_environments[i].Name == environmentName)
                    {
                        SwitchEnvironment(i);
                        return;
                    }
                }
            }
        }

        public void SpawnDefaultEnvironment()
        {
            // Skips the name check of the other paths, so it reactivates or creates index 0 even
            // when it is already current.
            SwitchEnvironment(0);
        }

        private void OnUIManagerPrefabLoaded(PhotoModeUIManager uiManager)
        {
            _photoModeUIManager = uiManager;
            _photoModeUIManager.EnvironmentChosenEvent.AddListener(OnEnvironmentChosen);
        }

        private void OnEnvironmentChosen(int index)
        {
            // Compares by name, so choosing an entry that shares the current entry's name does
            // nothing.
            if (_currentEnvironment.Name != _environments[index].Name)
            {
                SwitchEnvironment(index);
            }
        }

        private void OnDataLoaded(PhotoModePresetData data)
        {
            // Preset data identifies the environment by name rather than index, so it goes through
            // the name lookup.
            string loadedEnvironmentName = data.EnvironmentName;
            SwitchEnvironment(loadedEnvironmentName);
        }
    }
}
