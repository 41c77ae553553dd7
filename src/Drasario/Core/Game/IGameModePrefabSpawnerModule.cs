/*
 * Loads an addressable prefab, instantiates it under a game mode root and hands out the
 * t_component found on the copy. Loading starts during game mode pre-start when preload is set, or
 * on demand from EnableAsync or TryLoadPrefab. When the load completes, OnPrefabLoaded
 * instantiates the prefab and raises PrefabInstantiated to its listeners. TryGetPrefabInstance
 * also instantiates lazily when the asset is loaded but no copy exists yet. Delete destroys the
 * copy, detaches any pending completion callback, releases the asset and drops all listeners.
 */
using System;
using Drasario.Common;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.Game
{
    public abstract class IGameModePrefabSpawnerModule<t_component> : IGameModeModule 
        where t_component : Component
    {
        /// <summary>
        /// Set only by the asset-reference constructor; the key constructor leaves it false, so
        /// such modules load only on demand.
        /// </summary>
        private bool _preload;
        
        private AssetReference _assetRef;
        private t_component _prefabInstance;
        
        /// <summary>
        /// Keeps the exact delegate attached to the load handle's Completed event so that
        /// OnPrefabLoaded and Delete can detach that same delegate.
        /// </summary>
        private Action<AsyncOperationHandle<GameObject>> _onPrefabLoaded = null;
        private Action<t_component> _prefabInstantiatedEvent;

        public event Action<t_component> PrefabInstantiated
        {
            add
            {
                // Removing before adding keeps each handler subscribed at most once: two
                // EnableAsync calls during one load still run OnPrefabInstantiated a single time.
                _prefabInstantiatedEvent -= value;
                _prefabInstantiatedEvent += value;
            }
            remove => _prefabInstantiatedEvent -= value;
        }

        public t_component PrefabInstance => _prefabInstance;
        
        protected AssetReference AssetRef => _assetRef;

        
        //-------------------------------------------------------------------------------------------------
        protected IGameModePrefabSpawnerModule(IGameMode gameMode, AssetReference assetRef, bool preload) : base(gameMode)
        {
            _assetRef = assetRef;
            _preload = preload;
        }

        //-------------------------------------------------------------------------------------------------
        protected IGameModePrefabSpawnerModule(IGameMode gameMode, string assetRefKey) : base(gameMode)
        {
            // The key is appended to GetAssetPrefix(), a virtual call made from the base
            // constructor, so an override runs before the subclass constructor body has set any
            // fields.
            _assetRef = new AssetReference(GetAssetPrefix() + assetRefKey);
        }
        
        
        //-------------------------------------------------------------------------------------------------
        public override void Delete()
        {
            if ( _prefabInstance != null )
            {
                UnityEngine.Object.Destroy(_prefabInstance.gameObject);
                _prefabInstance = null;
            }

            // Detaching the pending callback before release keeps a load that completes later from
            // instantiating into this deleted module.
            if ( _assetRef != null )
            {
                AssetReference asset = _assetRef;
                if ( asset.OperationHandle.IsValid() )
                {
                    if ( _onPrefabLoaded != null )
                        asset.OperationHandle.Convert<GameObject>().Completed -= _onPrefabLoaded;
                    asset.ReleaseAsset();
                }
                // With the reference cleared, later TryLoadPrefab calls return false.
                _assetRef = null;
            }
            
            _prefabInstantiatedEvent = null;
            _onPrefabLoaded = null;

            base.Delete();
        }


        //-------------------------------------------------------------------------------------------------
        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            // The load handle is wrapped in an IAsyncOperation and added to the required
            // operations passed in for pre-start; loading with the default instantiatePrefab of
            // true creates the copy when the load completes.
            if ( _preload && TryLoadPrefab(out AsyncOperationHandle<GameObject> loadingOperationHandle) )
            {
                var iAsyncOp = new IAsyncOperation(loadingOperationHandle, "loading prefab");
                gameModeRequiredOperations.AddOperation(iAsyncOp);
            }
        }
        
        //-------------------------------------------------------------------------------------------------
        public virtual void Enable()
        {
            if( TryGetPrefabInstance(out t_component prefabInstance) )
                prefabInstance.gameObject.SetActive(true);
        }

        public virtual void Disable()
        {
            // Uses the field directly, so disabling never loads or instantiates anything.
            if( _prefabInstance != null)
                _prefabInstance.gameObject.SetActive(false);
        }
        
        //-------------------------------------------------------------------------------------------------
        protected virtual string GetAssetPrefix()
        {
            return string.Empty;
        }
        
        //-------------------------------------------------------------------------------------------------
        public virtual void EnableAsync()
        {
            // When no copy exists, activation is deferred to OnPrefabInstantiated, which runs once
            // the load completes and instantiation raises the event.
            if ( TryGetPrefabInstance(out t_component prefabInstance) )
                prefabInstance.gameObject.SetActive(true);
            else
            {
                PrefabInstantiated += OnPrefabInstantiated;
                TryLoadPrefab(out var h);
            }
        }

        //-------------------------------------------------------------------------------------------------
        protected virtual void OnPrefabInstantiated(t_component component)
        {
            PrefabInstantiated -= OnPrefabInstantiated;
            component.gameObject.SetActive(true);
        }

        //-------------------------------------------------------------------------------------------------
        public virtual bool TryLoadPrefab( out AsyncOperationHandle<GameObject> loadingOperationHandle, bool instantiatePrefab = true)
        {
            // Callers get this default handle on every false return.
            loadingOperationHandle = default( AsyncOperationHandle<GameObject> );
            
            if ( _assetRef != null )
            {
                AssetReference asset = _assetRef;
                // A loaded asset is refused here; TryGetPrefabInstance instantiates from it
                // instead.
                if ( asset.Asset != null )
                {
                    Logger.LogError(GetType().Name, "The prefab is already loaded");
                    return false;
                }

                loadingOperationHandle = asset.LoadAssetAsync<GameObject>();
                // instantiatePrefab is captured in the closure so the completion callback knows
                // whether to instantiate.
                _onPrefabLoaded = op =>
                {
                    OnPrefabLoaded(op, instantiatePrefab);
                };
                loadingOperationHandle.Completed += _onPrefabLoaded;
                
                return true;
            }

            return false;
        }
        
        //-------------------------------------------------------------------------------------------------
        protected virtual void OnPrefabLoaded(AsyncOperationHandle<GameObject> loadingOperationHandle, bool autoInstantiate)
        {
            // The callback detaches itself and clears the field, so a later Delete has nothing
            // left to detach.
            loadingOperationHandle.Completed -= _onPrefabLoaded;
            _onPrefabLoaded = null;
            
            if ( loadingOperationHandle.Status == AsyncOperationStatus.Succeeded )
            {
                // With autoInstantiate false the asset stays loaded and the first
                // TryGetPrefabInstance call creates the copy.
                if ( autoInstantiate )
                    InstantiatePrefab( loadingOperationHandle.Result );
            }
            else
            {
                Logger.LogError( GetType().Name, "Could not load the component: " + loadingOperationHandle.OperationException);
            }
        }

        //-------------------------------------------------------------------------------------------------
        public bool TryGetPrefabInstance( out t_component prefabInstance)
        {
            // Unity's null check is also true for a destroyed copy, so a copy destroyed elsewhere
            // is recreated from the loaded asset.
            if ( _prefabInstance == null && _assetRef.Asset != null )
                InstantiatePrefab( _assetRef.Asset as GameObject );

            prefabInstance = _prefabInstance;
            return prefabInstance != null;
        }
        
        //-------------------------------------------------------------------------------------------------
        private void InstantiatePrefab( GameObject prefab )
        {
            GameObject ui = UnityEngine.Object.Instantiate(prefab, GetPrefabParent());
            _prefabInstance = ui.GetComponent<t_component>();

            // On a prefab without the component, the spawned object remains in the scene,
            // _prefabInstance stays null and no event is raised.
            if ( _prefabInstance == null )
            {
                Logger.LogError(GetType().Name, $"Could not find the Component {typeof(t_component)} in the instantiated prefab");
                return;
            }
            
            _prefabInstantiatedEvent?.Invoke(_prefabInstance);
        }
        
        //-------------------------------------------------------------------------------------------------
        protected virtual Transform GetPrefabParent()
        {
            // Subclasses override this; the UI variant parents under the game mode's UI root.
            return GameModeManager.Instance.CurrentGameMode.GameObjectRoot;
        }
    }
}
