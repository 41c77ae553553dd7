/*
 * Picks between a one-player and a two-player quality tag each time a game mode starts loading,
 * and passes the chosen tag to the handler that the quality manager supplied through Register. On
 * enable it subscribes to GameModeManager's loading event at once if the manager exists, otherwise
 * it waits for the manager-loaded event and subscribes then; disable removes both subscriptions.
 * Race modes flagged as local multiplayer get the two-player tag; every other mode gets the
 * one-player tag.
 */
using Drasario.Common;
using Drasario.Common.Quality.Debug;
using Drasario.Common.Tools;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Racing.Game;
using Drasario.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Drasario.Common.Quality
{
	[UseVisualElements]
	public sealed class SplitscreenQualityController : QualityController
	{
		#region FIELDS /////////////////////////////////////////////////////////////////////////////

		[Header("Tags")]

		[Tooltip("Tag for 1 player.")]
		[SerializeField]
		private ContextualTag _tag1player = new ContextualTag();
		
		[Tooltip("Tag for 2 players.")]
		[SerializeField]
		private ContextualTag _tag2players = new ContextualTag();
		
		/// <summary>
		/// Stays null until Register is called; while null, loading events change no tag.
		/// </summary>
		private QualityManager.TagToggledEventHandler _tagToggledEventHandler;	// The handler called when we want to change a tag.
		
		#endregion /////////////////////////////////////////////////////////////////////////////////
		

		#region INHERITANCE ////////////////////////////////////////////////////////////////////////

		public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler) => _tagToggledEventHandler = tagToggledEventHandler;
		
		private void OnEnable()
		{
			// If the manager is not created yet, subscription is deferred to
			// OnGameModeManagerLoaded.
			if (GameModeManager.Instance != null)
			{
				GameModeManager.Instance.GameModeLoadingStarted += OnGameModeLoadingStarted;
				return;
			}
			
			IGenericManager<GameModeManager>.ManagerLoaded += OnGameModeManagerLoaded;
		}
		
		private void OnDisable()
		{
			IGenericManager<GameModeManager>.ManagerLoaded -= OnGameModeManagerLoaded;
			if (GameModeManager.HasInstance)
			{
				GameModeManager.Instance.GameModeLoadingStarted -= OnGameModeLoadingStarted;
			}
		}

		private void OnDestroy() => _tagToggledEventHandler = null;

		#endregion /////////////////////////////////////////////////////////////////////////////////

		#region PRIVATE_METHODS ////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Gets the appropriate Tag to use.
		/// </summary>
		private ContextualTag GetAppropriateTag(RaceModeData raceModeData)
		{
			// Depending on whether we are multiplayer in local, we toggle a different set of settings.
			if (raceModeData.IsLocalMultiplayer())
			{
				return _tag2players;
			}
			return _tag1player;
		}
		
		private void OnGameModeManagerLoaded(GameModeManager manager)
		{
			// One-shot: it unsubscribes itself, so later manager loads do not add duplicate
			// subscriptions.
			IGenericManager<GameModeManager>.ManagerLoaded -= OnGameModeManagerLoaded;
			manager.GameModeLoadingStarted += OnGameModeLoadingStarted;
		}
		
		private void OnGameModeLoadingStarted(GameModeInfo startingGameModeInfo)
		{
			ContextualTag appropriateTag = null;
			
			if (_tagToggledEventHandler != null && startingGameModeInfo != null)
			{
				// Runtime data that is not race data, such as a menu mode, falls back to the
				// one-player tag.
				if(GameModeManager.Instance.CurrentlyLoadingGameModeRuntimeData.RuntimeData is RaceModeData raceModeData)
					appropriateTag = GetAppropriateTag(raceModeData);
				else
					appropriateTag = _tag1player;
			}

			// Null means no handler or no mode info, which stays silent; a chosen but invalid tag
			// only logs a warning and toggles nothing.
			if (appropriateTag?.IsValid() == true)
			{
				_tagToggledEventHandler.Invoke(appropriateTag, this);
			}
			else if (appropriateTag != null)
			{
				QualityManagerLogger.Log($"Found an appropriate Tag, but it is not valid. Please check how {this} is setup.", LogType.Warning, this);
			}
		}

		#endregion /////////////////////////////////////////////////////////////////////////////////
	}
}
