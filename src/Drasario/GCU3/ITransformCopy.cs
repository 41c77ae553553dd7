using Drasario.Common;
using Drasario.Core.Game;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.GCU3
{
	/// An abstact class describing a MonoBehaviour that copies the position and rotation of other components to which it can subscribe
	public abstract class ITransformCopy : MonoBehaviour
	{
		private Vector3 _position = Vector3.zero;

		private Quaternion _rotation = Quaternion.identity;
		
		/// Gets the position and rotation of the desired destination
		/// <param name="position">Out value of the remote object's position</param>
		/// <param name="rotation">Out value of the remote object's rotation</param>
		/// <returns>True if destination is valid</returns>
		protected abstract bool GetPositionAndRotation(out Vector3 position, out Quaternion rotation);

		private void OnGameModeStarted(IGameMode gameMode)
		{
			BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted -= OnGameModeStarted;
			TryTransformCopy();
		}

		private void Awake()
		{
			// If no GameModeManager exists when Awake runs, the object never copies a transform.
			if (!GameModeManager.HasInstance)
			{
				Logger.LogError($"{GetType().Name}", "No GameModeManager Instance");
				return;
			}

			var gameMode = GameModeManager.Instance.CurrentGameMode;
			// A mode that has already started is copied from at once; otherwise the copy waits for
			// GameModeStarted and then unsubscribes.
			if (gameMode != null && gameMode.CurrentState == IGameMode.State.Active)
			{
				TryTransformCopy();
			}
			else
			{
				GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
			}
		}

		protected virtual void OnDestroy()
		{
			if (GameModeManager.HasInstance)
			{
				GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
			}
		}

	    private void TryTransformCopy()
		{
			if (GetPositionAndRotation(out _position, out _rotation))
			{
				transform.SetPositionAndRotation(_position, _rotation);
			}
		}
		
		protected void RefreshTransform()
		{
			TryTransformCopy();
		}
	}
}
