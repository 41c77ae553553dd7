using UnityEngine;

namespace Drasario.Core.Game
{
	[HelpURL("https://wiki.example/spaces/EN/pages/2956165158/EasyScenePlayWindow")]
	public abstract class IEasyScenePlayer : MonoBehaviour
	{
		[SerializeField]
		private string	_niceName;

		[SerializeField]
		private IGameModeSettings _overriddenSettings = null;

		public IGameModeSettings OverriddenSettings { get { return _overriddenSettings; } }

		/// <summary>
		/// Overriden by every implementation
		/// </summary>
		public abstract ProjectSpecificGameMode HandledGameMode { get; }

		public override string ToString()
		{
			// When no name is set the text uses the type name, for example "Unnamed MyPlayer for
			// mode Main Menu".
			if (string.IsNullOrEmpty(_niceName))
			{
				return string.Format("Unnamed {0} for mode {1}", GetType().Name, HandledGameMode);
			}
			else
			{
				return _niceName;
			}
		}

		/// <summary>
		/// The mode info is built from the handled mode and the scene that holds this object. Game
		/// mode data may be null, because the default CreateGameModeData returns null.
		/// </summary>
		public bool TryHandleGameModeInfoCreation(out GameModeInfo createdGameModeInfo, out IGameModeData gameModeData)
		{
			createdGameModeInfo = new GameModeInfo(HandledGameMode, gameObject.scene.name);
			gameModeData = CreateGameModeData();

			// This is always true, since the info is freshly constructed.
			return createdGameModeInfo != null;
		}

		/// <summary>
		/// The IGameMode accepts completion interveners which are asynchronous operations
		/// which need to be done before the game mode is deemed as ready to play
		/// </summary>
		public virtual void DoPreStartRequiredOperations()
		{

		}

		protected virtual IGameModeData CreateGameModeData()
		{
			return null;
		}
	}
}
