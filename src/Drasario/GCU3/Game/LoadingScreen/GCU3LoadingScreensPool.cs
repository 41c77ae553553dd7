/*
 * Holds loading screen assets guarded by a list of rules, and picks one of them for a game mode
 * transition. Selection fails when the pool is empty or any rule rejects the transition; otherwise
 * it returns one asset chosen uniformly at random. An empty rule list accepts every transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Game.LoadingScreen
{
    /// <summary>
    /// Pool of loading screens, one of them is selected when all the rules validate the game mode transition.
    /// </summary>
    [Serializable]
    public class GCU3LoadingScreensPool
    {
        [Tooltip("Rules that need to be correct for any LoadingScreen in the pool to be selected")]
        [SerializeReference, SerializeReferenceDropdown]
        private List<IGCU3LoadingScreenSingleRule> _rules = new List<IGCU3LoadingScreenSingleRule>();
        
        [Tooltip("List of all screens in the pool. One will be randomly selected if the rule is valid")]
        [SerializeField, ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.NoFoldoutOnList)] 
        private List<AssetReference> _loadingScreens = new List<AssetReference>();

        public override string ToString()
        {
            // Describes the pool as its screen count plus the rule descriptions joined with " & ".
            return $"{_loadingScreens.Count} screens ({_rules.ToEnumerationString(" & ")})";
        }
        
        public bool TrySelectLoadingScreen(in ProjectSpecificGameMode sourceMode, in ProjectSpecificGameMode targetMode, in IGameModeData gameModeData,
            in UniqueId completedChapterId, out AssetReference eligibleAsset)
        {
            if (_loadingScreens.Count == 0)
            {
                eligibleAsset = null;
                return false;
            }
            // Rules are checked in order, and the first rejection ends the search without
            // evaluating later rules.
            for (int i = 0; i < _rules.Count; i++)
            {
                if (!_rules[i].Validates(in sourceMode, in targetMode, in gameModeData))
                {
                    eligibleAsset = null;
                    return false;
                }
            }

            // The integer Range excludes its upper bound, so the index is always valid: with 3
            // screens it is 0, 1 or 2.
            int random = UnityEngine.Random.Range(0, _loadingScreens.Count);
            eligibleAsset = _loadingScreens[random];
            return true;
        }
    }
}
