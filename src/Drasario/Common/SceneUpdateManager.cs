using UnityEngine;

namespace Drasario.Common
{
	/// <summary>
	/// This class is a singleton that special objects may need to react to Update calls
	/// Example: The MultiScene changes a scene to being active, but Unity fails to actually set the active scene during Awake
	/// </summary>
	[ExecuteInEditMode]
	public class SceneUpdateManager : MonoBehaviour
	{
		public static event System.Action UpdateEvent
		{
			add
			{
				// Removing before adding makes each handler run once per frame even if it is added
				// more than once.
				_updateEvent -= value;
				_updateEvent += value;
			}

			remove
			{
				_updateEvent -= value;
			}
		}

		/// <summary>
		/// Creates the host object only in play mode, since DontDestroyOnLoad is not allowed in
		/// edit mode.
		/// </summary>
		static void StaticConstructor()
		{
			if ( Application.isPlaying )
			{
				var gameObject = new GameObject()
				{
					name = "UpdateManager",
					hideFlags = HideFlags.HideInHierarchy,
					tag = DontSave.TagName
				};
				gameObject.AddComponent<SceneUpdateManager>();
				GameObject.DontDestroyOnLoad( gameObject );
			}
		}

		void Awake()
		{
			// A newer instance replaces the older one, whose GameObject is destroyed.
			if ( _instance != null )
			{
				Debug.LogWarning( "UpdateManager already present" );
				GameObject.Destroy( _instance.gameObject );
			}
			_instance = this;
		}

		void OnDestroy()
		{
			_instance = null;
		}

		/// <summary>
		/// Because of ExecuteInEditMode, this also runs in the editor when an instance exists.
		/// </summary>
		void Update()
		{
			_updateEvent?.Invoke();
		}

		private static SceneUpdateManager _instance;
		private static System.Action _updateEvent;
	}
}
