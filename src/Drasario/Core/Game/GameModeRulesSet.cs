/*
 * Holds the game-mode setup as a Unity asset: the mode and scene to start with, one rule per mode
 * listing the scenes attached to it, and scenes that are mandatory for every mode. GetRule scans
 * the rule list in order and returns the first rule whose Mode matches, or null when none does.
 * Reset, which Unity calls when the asset is reset in the editor, clears the list and rebuilds it
 * with one empty rule for each mode returned by IGameManager.RetrieveHandledGameModes.
 */
using Drasario.Common;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core.Game
{
    [System.Serializable]
    public class GameModeRule
    {
        [SerializeField]
        private ProjectSpecificGameMode _mode = ProjectSpecificGameMode.None;
        [SerializeField]
        private List<string> _attachedScenes = new List<string>();

        public ProjectSpecificGameMode Mode => _mode;
        public List<string> AttachedScenes => _attachedScenes;

        public GameModeRule()
        { }

        public GameModeRule(ProjectSpecificGameMode gameMode)
        {
            _mode = gameMode;
        }
    }

    [System.Serializable]
    public class GameModeRulesSet : ScriptableObject
    {
        [SerializeField]
        private ProjectSpecificGameMode _startingMode = ProjectSpecificGameMode.None;
        [SerializeField]
        private string _startingScene = "MainMenu";
        [SerializeField]
        private List<GameModeRule> _rules = new List<GameModeRule>();
        [SerializeField]
        private List<string> _globalMandatoryScenes = new List<string>();
        public ProjectSpecificGameMode StartingMode => _startingMode;
        public string StartingScene => _startingScene;
        public List<GameModeRule> Rules => _rules;
        public List<string> GlobalMandatoryScenes => _globalMandatoryScenes;

        /// <summary>
        /// Duplicate modes in the list are allowed, but only the earliest one can ever be returned.
        /// </summary>
        public GameModeRule GetRule(ProjectSpecificGameMode gameMode)
        {
            foreach (GameModeRule rule in _rules)
            {
                if (rule.Mode == gameMode)
                    return rule;
            }

            return null;
        }

        protected void Reset()
        {
            _rules.Clear();
            foreach (ProjectSpecificGameMode enumValue in IGameManager.RetrieveHandledGameModes())
            {
                GameModeRule newRule = new GameModeRule(enumValue);
                _rules.Add(newRule);
            }
        }
    }
}
