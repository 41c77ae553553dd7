/*
 * A UI module for RaceRewardMenu that takes its prefab asset from a ScriptableObject parameter
 * asset. It keeps that parameter asset until Delete.
 */
using Drasario.Core;
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Race.UI
{
    public sealed class EndRaceRewardMenuModule : IGameModeUIModule<RaceRewardMenu>
    {
        #region Data

        private EndRaceRewardMenuModuleParameters _parameters;

        #endregion

        /// <summary>
        /// The parameters are read before the base constructor runs, so they must not be null.
        /// </summary>
        public EndRaceRewardMenuModule(IGameMode gameMode, EndRaceRewardMenuModuleParameters parameters, bool preload) : base(gameMode, parameters.EndRaceRewardMenuPrefabAsset, preload)
        {
            _parameters = parameters;
        }

        public override void Delete()
        {
            _parameters = null;
            base.Delete();
        }
    }

    /// <summary>
    /// An editor-assigned asset that holds the addressable reference to the reward menu prefab.
    /// </summary>
    public sealed class EndRaceRewardMenuModuleParameters : ScriptableObject
    {
        [SerializeField]
        private AssetReferenceGameObject _endRaceRewardMenuPrefabAsset;

        public AssetReferenceGameObject EndRaceRewardMenuPrefabAsset => _endRaceRewardMenuPrefabAsset;

    }
}
