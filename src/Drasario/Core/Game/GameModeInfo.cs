using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core.Game
{
	/// <summary>
	/// Contains data describing the configuration to start a gameMode
	/// </summary>
	public class GameModeInfo
	{
		private ProjectSpecificGameMode _gameModeType = ProjectSpecificGameMode.None;

		private List<string> _requiredScenes;

		private List<string> _optionalScenes;

		private string _activeScene;

		/// <summary>
		/// Type of the gameModeToStart. Should be related to an entry of IGameManager.SPECIFIC_GAMEMODES_DETAILS.
		/// </summary>
		public ProjectSpecificGameMode GameModeType
		{
			get
			{
				return this._gameModeType;
			}
		}

		/// <summary>
		/// List of required scenes needed to start the gameMode.
		/// </summary>
		public List<string> RequiredScenes
		{
			get
			{
				return this._requiredScenes;
			}
		}

		/// <summary>
		/// List of optional scenes wanted when starting the game mode.
		/// </summary>
		public List<string> OptionalScenes
		{
			get
			{
				return this._optionalScenes;
			}
		}

		/// <summary>
		/// Active scene.
		/// </summary>
		public string ActiveScene
		{
			get
			{
				return this._activeScene;
			}
		}

		/// <summary>
		/// Null scene lists are replaced with empty ones, so both lists are never null.
		/// </summary>
		public GameModeInfo(ProjectSpecificGameMode gameModeType, List<string> requiredScenes = null, List<string> optionalScenes = null, string activeScene = null)
		{
			this._gameModeType = gameModeType;
			this._requiredScenes = requiredScenes;
			this._optionalScenes = optionalScenes;
			this._activeScene = activeScene;
			if (this._requiredScenes == null)
			{
				this._requiredScenes = new List<string>();
			}
			if (this._optionalScenes == null)
			{
				this._optionalScenes = new List<string>();
			}
		}

		public GameModeInfo(ProjectSpecificGameMode gameModeType, string requiredScene) : this(gameModeType, new List<string>
		{
			requiredScene
		}, null, null)
		{
		}
	}
}
