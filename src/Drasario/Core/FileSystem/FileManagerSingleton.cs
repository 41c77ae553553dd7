/*
 * Obsolete base for scene singletons. Awake registers the enabled component as the static instance
 * and runs Initialize once. Instance falls back to a scene search, and creates a temporary object
 * that is not saved only when outside play mode.
 */
using UnityEngine;

namespace Drasario.Core.FileSystem
{

	[System.Obsolete()]
	public class FileManagerSingleton<T> : MonoBehaviour where T : MonoBehaviour
	{
		private static T _instance;
		private bool _initialized = false;

		/*****************************************************/
		public virtual void Awake ()
		{
			if (enabled)
			{
				_Initialize();
			}
		}

		/*****************************************************/
		protected virtual void Initialize() { }

		/*****************************************************/
		private void _Initialize ()
		{
			// During play a second copy destroys itself and skips Initialize; in edit mode the
			// newer copy destroys the old one and takes its place.
			if(_instance != null && _instance != this)
			{
				if (Application.isPlaying)
				{
					Debug.LogWarning("Singleton " + typeof(T) + " already present");
					DestroyImmediate(this);
					return;
				}
				else
				{
					Debug.LogWarning("Singleton " + typeof(T) + " already present. Keep the new one.");
					DestroyImmediate(_instance);
					_instance = this as T;
				}
			}
			else
			{
				_instance = this as T;
			}

			// The flag belongs to each component, so an edit-mode replacement still gets its own
			// Initialize call.
			if (!_initialized)
			{
				Initialize();
				_initialized = true;
			}
		}

		/*****************************************************/
		public static T Instance
		{
			get
			{
				//-- Can't use "if (HasInstance)" here due to Unity's Object class overriding == operator.
				if (_instance == null)
				{
					_instance = FindObjectOfType<T>();
					if (_instance == null)
					{
						// In play mode nothing is created: the error is logged and null is
						// returned.
						if(!Application.isPlaying)
						{
							CreateNewInstance().gameObject.hideFlags |= HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
						}
						else
						{
							Debug.LogError("An instance of " + typeof(T) + " is needed in the scene, but there is none.");
						}
					}
				}

				return _instance;
			}
		}

		/*****************************************************/
		private static T CreateNewInstance()
		{
			GameObject gameObject = new GameObject("(Temporary) " + typeof(T).Name);
			_instance = gameObject.AddComponent<T>();
			return _instance;
		}

		/*****************************************************/
		public static bool HasInstance
		{
			get
			{
				// Uses Unity's overloaded comparison, so a destroyed instance counts as absent.
				return _instance != null;
			}
		}

		/*****************************************************/
		protected void OnDestroy ()
		{
			// Only the registered instance clears the static field, so destroying a duplicate
			// leaves the real one in place.
			if(_instance == this)
			{
				_instance = null;
			}
		}
	}
}
