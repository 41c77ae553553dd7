/*
 * Loads and unloads additive scenes, taking a scene from Addressables when the
 * AddressableScenesContainer maps its name to an address and from the build otherwise.
 * AddressableSceneData entries describe each scene, and the container answers name, address and
 * GUID lookups over that list. SceneLoadManager keeps _loadedScenes as the scenes it knows are
 * open; Start seeds the list and each load or unload updates it. It also keeps the Addressables
 * handle of each scene loaded that way, so the same handle can unload it. Load methods update
 * _loadingProgression, and components in loaded scenes get OnLevelLoaded by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;

namespace Drasario.Core.Game
{
	/// <summary>
	/// Represents necessary data for loading an addressable scene asset.
	/// </summary>
	[Serializable]
	public class AddressableSceneData
	{
		public string					Name
		{
            get 
			{ 
				return _name; 
			}
            set 
			{ 
				_name = value; 
			}
        }
		public string					AssetAddress
		{
            get 
			{
				return _assetAddress; 
			}
            set 
			{ 
				_assetAddress = value; 
			}
        }
		public string					AddressableAssetGroupName
		{
            get 
			{
				return _addressableAssetGroupName; 
			}
            set 
			{ 
				_addressableAssetGroupName = value; 
			}
        }
		public string					Guid
		{
            get 
			{ 
				return _guid; 
			}
            set 
			{ 
				_guid = value; 
			}
        }
		/// <summary>
		/// Checked only when a lookup passes mustBeIncludedInBuild as true.
		/// </summary>
		public bool					    IncludeInBuild
		{
			get 
			{
				return _includeInBuild; 
			}
            set 
			{
				_includeInBuild = value; 
			}
		}
		/// <summary>
		/// Every container lookup skips entries where this is false, so such scenes are loaded by
		/// name through SceneManager.
		/// </summary>
		public bool						IsAddressableScene
		{
			get
			{ 
				return _isAddressableScene; 
			}
			set
			{ 
				_isAddressableScene = value; 
			}
		}

		//--------------------------------------------------
		// Serializable
		[SerializeField]
		private		string			_name								= string.Empty;
		[SerializeField]
		private		string			_assetAddress						= string.Empty;
		[SerializeField]
		private		string			_addressableAssetGroupName			= string.Empty;
		[SerializeField]
		private		string			_guid								= string.Empty;
		/// <summary>
		/// Both flags default to true, so a new entry counts as an addressable scene that is in the
		/// build.
		/// </summary>
		[SerializeField]
		private		bool		    _includeInBuild						= true;
		[SerializeField]
		private		bool		    _isAddressableScene					= true;
		//--------------------------------------------------
	}

	/// <summary>
	/// ScriptableObject used as a container for addressable scenes information.
	/// </summary>
	public class AddressableScenesContainer : ScriptableObject
	{
		public string	StartSceneName
		{
            get { return _startSceneName; }
        }
		public List<AddressableSceneData> AddressableScenesData
		{
			get { return _addressableScenesData; }
		}
				
		public bool		TryGetAddressableSceneAddress(string sceneName, out string address, bool mustBeIncludedInBuild = false)
		{
			// Scans the list in order, and the first addressable entry with this name that passes
			// the build filter wins, so duplicate names resolve to the earliest entry.
			foreach (AddressableSceneData data in _addressableScenesData)
			{
				if (data.Name == sceneName && data.IsAddressableScene)
				{
					if (!mustBeIncludedInBuild || data.IncludeInBuild)
					{
						address = data.AssetAddress;
						return true;
					}
				}
			}

			// On a miss the out value is an empty string, not null.
			address = string.Empty;
			return false;
		}

		public bool		TryGetAddressableSceneGuid(string sceneName, out string guid, bool mustBeIncludedInBuild = false)
		{
			foreach (AddressableSceneData data in _addressableScenesData)
			{
				if (data.Name == sceneName && data.IsAddressableScene)
				{
					if (!mustBeIncludedInBuild || data.IncludeInBuild)
					{
						guid = data.Guid;
						return true;
					}
				}
			}

			guid = string.Empty;
			return false;
		}

		/// <summary>
		/// Reverse lookup from address to name, using the same addressable and build filters.
		/// </summary>
		public bool		TryGetSceneNameFromSceneAddress(string sceneAddress, out string sceneName, bool mustBeIncludedInBuild = false)
		{
			foreach (AddressableSceneData data in _addressableScenesData)
			{
				if (data.AssetAddress == sceneAddress && data.IsAddressableScene)
				{
					if (!mustBeIncludedInBuild || data.IncludeInBuild)
					{
						sceneName = data.Name;
						return true;
					}
				}
			}

			sceneName = string.Empty;
			return false;
		}

		//--------------------------------------------------
		// Serializable
		[SerializeField]
		private		List<AddressableSceneData>	_addressableScenesData			= null;

		[SerializeField]
		private string							_startSceneName					= string.Empty;
	}

	/// <summary>
	/// Singleton representing the Manager for loading and unloading scene.
	/// </summary>
	public class SceneLoadManager : Drasario.Common.IGenericManager<SceneLoadManager>
	{
		//--------------------------------------------------
		/// Serializable
		[SerializeField]
		private		AddressableScenesContainer	_addressableScenesContainer			= null;
		//--------------------------------------------------

		//--------------------------------------------------
		/// Runtime management
		public		List<Scene>					LoadedScenes
		{
			get
			{ 
				return _loadedScenes; 
			}
		}
		
		public		float					LoadingProgression
		{
			get 
			{ 
				return _loadingProgression; 
			}
		}
        /// <summary>
        /// A fraction from 0 to 1 across a whole LoadScene or LoadScenes call;
        /// ComputeLoadingProgression derives it.
        /// </summary>
        private     float                   _loadingProgression                     = 0;

		private		List<Scene>				_loadedScenes							= new List<Scene>();	//Opened scenes.
        //--------------------------------------------------

		private		Dictionary<string, AsyncOperationHandle<SceneInstance>>		_loadingOperationsHandlePerSceneName			= new Dictionary<string, AsyncOperationHandle<SceneInstance>>();	//Scenes currently loading.

		/// <summary>
		/// Runs LoadScene as a coroutine on this component, for callers that cannot yield
		/// themselves.
		/// </summary>
		public void	StartLoadScenesCoroutine(string sceneName)
        {
            StartCoroutine(LoadScene(sceneName));
        }

        public IEnumerator LoadScene(string sceneName)
        {
			_loadingProgression = 0;
			// A single scene counts as scene 0 of 1, so progression runs from 0 to 1 during this
			// load.
			yield return LoadSceneCoroutine(sceneName, 1, 0);
			_loadingProgression = 1;
        }

        public IEnumerator		LoadScenes(List<string> sceneNames)
        {
			_loadingProgression = 0;

			int sceneCount = sceneNames.Count;

			// Scenes load one after another, each waiting for the previous one, so progression
			// climbs by 1/sceneCount per scene.
			for(int i = 0; i < sceneCount; i++)
			{
				yield return LoadSceneCoroutine(sceneNames[i], sceneCount, i);
			}

			// Set to 1 at the end even if some loads failed or were skipped because the scene was
			// already open.
			_loadingProgression = 1;
		}

		public		IEnumerator	UnloadScene(Scene scene)
		{
			yield return UnloadSceneCoroutine(scene);
        }

		public void StartUnloadScenesCoroutine(List<Scene> scenes)
		{
            StartCoroutine(UnloadScenes(scenes));
        }

		/// <summary>
		/// Unload all scenes in the given order
		/// </summary>
		public		IEnumerator		UnloadScenes(List<Scene> scenes)
		{
			// Sequential order
			for (int i = 0; i < scenes.Count; i++)
			{
				// Each unload finishes before the next one starts, which keeps the list order.
				yield return UnloadSceneCoroutine(scenes[i]);
			}
		}

		protected override void OnDestroy()
		{
			if (_loadedScenes != null)
			{
				_loadedScenes.Clear();
				_loadedScenes = null;
			}

			if(_loadingOperationsHandlePerSceneName != null)
            {

				foreach (KeyValuePair<string, AsyncOperationHandle<SceneInstance>> kvp in _loadingOperationsHandlePerSceneName)
				{
					// Only valid handles are released; the rest are just dropped with the
					// dictionary.
					if (kvp.Value.IsValid())
					{
						Addressables.Release(kvp.Value);
					}

				}


				_loadingOperationsHandlePerSceneName.Clear();
				// Both collections are nulled here, so the load and unload coroutines that use
				// them must not run after this object is destroyed.
				_loadingOperationsHandlePerSceneName = null;
            }

			base.OnDestroy();
		}

		protected override void Start()
		{
			base.Start();

			// Add all scenes opened in this session.
			for(int i=0; i<SceneManager.sceneCount; ++i)
			{
				Scene scene = SceneManager.GetSceneAt(i);
				// Scenes already open when the manager starts are recorded so they can be unloaded
				// like the ones it loads. The RootManager scene is left out, and Contains prevents
				// duplicates.
				if(!_loadedScenes.Contains(scene) && !Drasario.Common.RootManager.IsRootManagerScene(scene))
				{
					_loadedScenes.Add(scene);
				}
			}
		}

		public bool TryGetSceneNameFromSceneAddress(string sceneAddress, out string sceneName)
		{
			if(_addressableScenesContainer == null)
			{
				sceneName = string.Empty;
				return false;
			}

			// No mustBeIncludedInBuild argument is passed, so entries excluded from the build
			// still match.
			return _addressableScenesContainer.TryGetSceneNameFromSceneAddress(sceneAddress, out sceneName);
		}

		/* Private methods */

		/// <summary>
		/// Loads the scene with the specified name
		/// </summary>
		private IEnumerator		LoadSceneCoroutine(string sceneName, int sceneCount, int sceneIndex)
		{
			Scene sceneToLoad = SceneManager.GetSceneByName(sceneName);

			bool wasLoadingSuccessful = true;
			// A valid scene by this name is already open, so only scenes that are not yet open get
			// loaded; the else branch logs the duplicate request.
			if (!sceneToLoad.IsValid())
			{
                Drasario.Common.IDrasarioLogger.Log<CoreTags.SceneLoad>("Begin loading scene: " + sceneName);

				string sceneAddress;
				if(_addressableScenesContainer != null && _addressableScenesContainer.TryGetAddressableSceneAddress(sceneName, out sceneAddress))	//Loading from Addressables.
				{
					AsyncOperationHandle<SceneInstance> loadingOperationHandle = Addressables.LoadSceneAsync(sceneAddress, LoadSceneMode.Additive);
					// The handle is recorded before waiting, so OnDestroy can release it if the
					// manager goes away during the load. Dictionary.Add throws if this name
					// already has a handle.
					_loadingOperationsHandlePerSceneName.Add(sceneName, loadingOperationHandle);

					// Progression is set once from the handle's starting percentage and is not
					// refreshed while this load runs.
					_loadingProgression = ComputeLoadingProgression(sceneCount, sceneIndex, loadingOperationHandle.PercentComplete);

					yield return loadingOperationHandle;
					
					// The handle is written back after the wait; UnloadSceneCoroutine later uses
					// this handle to unload the scene.
					_loadingOperationsHandlePerSceneName[sceneName] = loadingOperationHandle;

					// On failure the handle is removed from the dictionary and released, so a
					// later unload of this name goes through SceneManager instead.
					if(loadingOperationHandle.Status != AsyncOperationStatus.Succeeded)
                    {
						Drasario.Common.Logger.LogError(GetType().Name, "Error while loading the Scene with Addressables : " + sceneAddress);
						wasLoadingSuccessful = false;
						_loadingOperationsHandlePerSceneName.Remove(sceneName);
						if (loadingOperationHandle.IsValid())
						{
							Addressables.Release(loadingOperationHandle);
						}
                    }
				}
				else																										//Loading Subscene as normal scene.
				{
					AsyncOperation loadingOperation = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
					if (loadingOperation != null)
					{
						// Progress is polled every frame. For example, the third of four scenes at
						// progress 0.5 gives (2 + 0.5) / 4 = 0.625.
						while (!loadingOperation.isDone)
						{
							_loadingProgression = ComputeLoadingProgression(sceneCount, sceneIndex, loadingOperation.progress);

							yield return null;
						}
					}
					else
                    {
						Drasario.Common.Logger.LogError(GetType().Name, "Error while creating the AsyncOperation with SceneManager.LoadSceneAsync : " + sceneName);
						wasLoadingSuccessful = false;
					}
				}

				if(wasLoadingSuccessful)
                {
					// The scene is looked up again by name, because the earlier lookup returned an
					// invalid scene.
					sceneToLoad = SceneManager.GetSceneByName(sceneName);

					// Load completed
					GameObject[]	rootGameObjects = sceneToLoad.GetRootGameObjects();
					// Every root object, including its inactive children, is notified before the
					// scene joins _loadedScenes.
					for (int j = 0; j < rootGameObjects.Length; ++j)
					{
						SendMessageRecursive(rootGameObjects[j], "OnLevelLoaded", true);
					}

					_loadedScenes.Add(sceneToLoad);
				}
				
			}
			else
			{
				Drasario.Common.Logger.LogError(GetType().Name, "Scene " + sceneName + " is already loaded.");
			}
		}

		private float ComputeLoadingProgression(int sceneCount, int currentSceneIndex, float currentSceneProgression) 
		{
			// Adds the finished scenes to the current scene's fraction and divides by the total.
			// For example, sceneCount 4, index 1 and progress 0.5 give 1.5 / 4 = 0.375. The
			// callers' loops only run when sceneCount is at least 1.
			return (currentSceneIndex + currentSceneProgression) / sceneCount;
		}

		// Utility function
		private static void SendMessageRecursive(GameObject gameObject, string methodName, bool bIncludeInactive = false)
		{
			// Send message
			Component[]	components = gameObject.GetComponentsInChildren<Component> (bIncludeInactive);
			foreach (Component component in components)
			{
				if (component != null)
				{
					
					// GetMethod finds a public method by this name, and Invoke passes no
					// arguments.
					System.Reflection.MethodInfo method = component.GetType().GetMethod(methodName);
					if (method != null)
					{
						method.Invoke(component, new object[] { });
					}
				}
			}
		}

		/// <summary>
		/// Unloads the given scene
		/// </summary>
		private IEnumerator		UnloadSceneCoroutine(Scene scene)
		{	
			string sceneName = scene.name;

			//Check if the scene to unload is valid
			if (!scene.IsValid())
			{
				// An invalid Scene, such as one already unloaded, only logs an error, and nothing
				// else changes.
				Drasario.Common.Logger.LogError(GetType().Name, "Scene " + sceneName + " was not loaded");
			}
			else
			{
				Drasario.Common.IDrasarioLogger.Log<CoreTags.SceneLoad>("Begin unloading scene: " + sceneName);

				// A scene loaded through Addressables is unloaded through its SceneInstance; any
				// other scene is unloaded by name.
				if (_loadingOperationsHandlePerSceneName.TryGetValue(sceneName, out AsyncOperationHandle<SceneInstance> operationHandle))
                {
					if (operationHandle.IsValid())
					{
						SceneInstance sceneInstance = operationHandle.Result;
						yield return Addressables.UnloadSceneAsync(sceneInstance);
					}
					
					// The handle entry is removed even when the handle was no longer valid, so it
					// is never used twice.
					_loadingOperationsHandlePerSceneName.Remove(sceneName);
                }
				else
                {
					yield return SceneManager.UnloadSceneAsync(sceneName);
				}

                Drasario.Common.IDrasarioLogger.Log<CoreTags.SceneLoad>("End unloading scene " + sceneName);

				// The scene leaves _loadedScenes only after its unload has finished.
				_loadedScenes.Remove(scene);

				// Garbage is collected first, and then the coroutine waits for UnloadUnusedAssets
				// to finish before the unload counts as done.
				System.GC.Collect();
				yield return Resources.UnloadUnusedAssets();
			}
		}
    }
}
