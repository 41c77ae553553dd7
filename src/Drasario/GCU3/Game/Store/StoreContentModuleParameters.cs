/*
 * Serializable module settings holding the claim menu asset and the rewards that can be matched to
 * store content GUIDs.
 */
using Drasario.Core.Game;
using Drasario.Common;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Game.Store
{
    [System.Serializable]
    public class StoreContentModuleParameters : IGameModeModuleParameters
    {
        [SerializeField]
        private AssetReferenceGameObject _storeRewardMenuAsset;
        [SerializeField]
        private List<IStoreReward> _storeRewards;

        public AssetReferenceGameObject StoreRewardMenuAsset => _storeRewardMenuAsset;
        public List<IStoreReward> StoreRewards => _storeRewards;
        
        /// <summary>
        /// Linear search returning the first reward whose DLCIdentifier equals the GUID, or null
        /// when none matches.
        /// </summary>
        public IStoreReward GetRewardByGuid(DrasarioGUID guid)
        {
            foreach (IStoreReward storeReward in _storeRewards)
            {
                if (storeReward.DLCIdentifier == guid)
                {
                    return storeReward;
                }
            }

            return null;
        }
    }
}
