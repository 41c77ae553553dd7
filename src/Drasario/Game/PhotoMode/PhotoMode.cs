/*
 * Sets up the photo mode scene and owns its modules. Awake builds the UI, camera, environment
 * loader and save modules in that order. It adds every module to _modules before calling Init on
 * any of them, so a module's Init can already find the others through TryGetModuleOfType.
 * AddModules follows the same add-then-init pattern for modules supplied later. OnDestroy disposes
 * each module in list order and then drops the list, after which lookups return false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Game.PhotoMode
{
    public class PhotoMode : MonoBehaviour
    {
        [SerializeField] private Transform _gameObjectSpawnTransform;
        [SerializeField] private Transform _uiRoot;
        
        [Header("Photo Mode Settings")] 
        [SerializeField] private PhotoModeCameraModuleSettings _photoModeCameraModuleSettings;
        [SerializeField] private PhotoModeUIModuleSettings _photoModeUIModuleSettings;
        [SerializeField] private PhotoModeEnvironmentLoaderModuleSettings _photoModeEnvironmentLoaderModuleSettings;
        [SerializeField] private PhotoModeSaveModuleSettings _photoModeSaveModuleSettings;

        private List<IPhotoModeModule> _modules;
        
        /// <summary>
        /// Holds whichever instance ran Awake most recently; nothing in this class clears it.
        /// </summary>
        public static PhotoMode Current;

        public Transform GameObjectSpawnTransform => _gameObjectSpawnTransform;
        public Transform UIRoot => _uiRoot;
        public PhotoModeSaveModuleSettings PhotoModeSaveModuleSettings => _photoModeSaveModuleSettings;

        private void Awake()
        {
            Current = this;
            _modules = new List<IPhotoModeModule>();
            
            List<IPhotoModeModule> initModules = new List<IPhotoModeModule>();
            //Init UI first
            PhotoModeUIModule photoModeUIModule = new PhotoModeUIModule(this, _photoModeUIModuleSettings.PhotoModeUIPrefabAsset);
            initModules.Add(photoModeUIModule);
            
            PhotoModeCameraModule photoModeCameraModule = new PhotoModeCameraModule(this, _photoModeCameraModuleSettings.PhotoModePrefabAsset, _photoModeCameraModuleSettings);
            initModules.Add(photoModeCameraModule);
            
            PhotoModeEnvironmentLoaderModule photoModeEnvironmentLoaderModule = new PhotoModeEnvironmentLoaderModule(this, _photoModeEnvironmentLoaderModuleSettings);
            initModules.Add(photoModeEnvironmentLoaderModule);
            
            PhotoModeSaveModule photoModeSaveModule = new PhotoModeSaveModule(this, _photoModeSaveModuleSettings);
            initModules.Add(photoModeSaveModule);
            
            // The first pass registers every module; only then does the second pass initialise
            // them, so Init order (UI first) never limits which modules can be looked up.
            foreach (IPhotoModeModule module in initModules)
            {
                _modules.Add(module);
            }

            foreach (IPhotoModeModule module in initModules)
            {
                module.Init();
            }
        }

        private void OnDestroy()
        {
            DeleteModules();
            // With the list null, TryGetModuleOfType takes its null branch and reports no module.
            _modules = null;
        }

        private void DeleteModules()
        {
            foreach (IPhotoModeModule module in _modules)
            {
                module.Dispose();
            }
        }

        /// <summary>
        /// Appends the given modules after the built-in ones, then calls Init on each new one.
        /// Duplicates are not checked, and modules added earlier are not initialised again.
        /// </summary>
        public void AddModules(List<IPhotoModeModule> photoModeModules)
        {
            foreach (IPhotoModeModule module in photoModeModules)
            {
                _modules.Add(module);
            }
            
            foreach (IPhotoModeModule module in photoModeModules)
            {
                module.Init();
            }
        }

        /// <summary>
        /// Returns the first module in list order that is T or derives from T. Built-in modules
        /// come first, so they win over added modules of the same type. Returns default and false
        /// when nothing matches or after OnDestroy.
        /// </summary>
        public bool TryGetModuleOfType<T>(out T module)
            where T : IPhotoModeModule
        {
            if (_modules != null)
            {
                for (int count = _modules.Count, x = 0; x < count; x++)
                {
                    module = _modules[x] as T;
                    if (module != null)
                    {
                        return true;
                    }
                }
            }

            module = default;
            return false;
        }
    }
}
