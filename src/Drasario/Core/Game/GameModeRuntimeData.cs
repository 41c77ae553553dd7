/*
 * Holds the state of one running game mode: its scene list, its rule, custom data, and the game
 * mode and settings objects that are assigned after construction. The constructor reads the rule
 * from GameModeManager.Instance.RulesSet, so the manager must exist first; the rule is null when
 * no rule matches the mode. Delete calls Delete on the data and settings objects, drops the game
 * mode reference without deleting that object, and clears both scene lists.
 */
using Drasario.Common;
using System.Collections.Generic;

namespace Drasario.Core.Game
{
	public class GameModeRuntimeData : IDeletable
	{
		private List<string> _sceneNames;
		/// <summary>
		/// Stores the caller's own list instance, so the Clear in Delete empties that list for the
		/// caller too.
		/// </summary>
		private List<string> _rawSceneNames;
		private GameModeRule _gameModeRule;
		private IGameModeData _runtimeData;
		private IGameMode _runtimeGameMode;
		private IGameModeSettings _runtimeSettings;
		private ProjectSpecificGameMode _modeType = ProjectSpecificGameMode.None;

		public List<string> SceneNames => _sceneNames;
		public ProjectSpecificGameMode ModeType => _modeType;
		public GameModeRule Rule => _gameModeRule;
		public IGameModeData RuntimeData => _runtimeData;
		public IGameMode RuntimeGameMode { get => _runtimeGameMode; set => _runtimeGameMode = value; }
		public IGameModeSettings RuntimeSettings { get => _runtimeSettings; set => _runtimeSettings = value; }

		public GameModeRuntimeData(List<string> rawSceneNames, ProjectSpecificGameMode modeType, IGameModeData customData)
		{
			_gameModeRule = GameModeManager.Instance.RulesSet.GetRule(modeType);
			_modeType = modeType;
			_runtimeData = customData;
			_rawSceneNames = rawSceneNames;
			
			//Copy existing scenes from the raw.
			_sceneNames = new List<string>(_rawSceneNames.Count);
			foreach (string sceneName in _rawSceneNames)
			{
				_sceneNames.Add(sceneName);
			}
		}

		/// <summary>
		/// Wraps one scene name in a new list; a null name becomes a one-entry list holding null.
		/// </summary>
		public GameModeRuntimeData(string rawSceneName, ProjectSpecificGameMode modeType, IGameModeData customData)
			: this(new List<string>() { rawSceneName }, modeType, customData)
		{
		}

		public GameModeRuntimeData(List<string> rawSceneNames, ProjectSpecificGameMode modeType)
			: this(rawSceneNames, modeType, null)
		{
		}

		public void Delete()
		{
			if (_runtimeData != null)
            {
				_runtimeData.Delete();
				_runtimeData = null;
			}

			_runtimeGameMode = null;
			
			if (_runtimeSettings != null)
            {
				_runtimeSettings.Delete();
				_runtimeSettings = null;
			}

			_sceneNames.Clear();
			_rawSceneNames.Clear();
			_sceneNames = null;
			_rawSceneNames = null;
		}
	}
}
