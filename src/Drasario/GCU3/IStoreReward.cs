/*
 * Abstract ScriptableObject base declaring the read-only DLC id, localized text and reward that
 * each store reward asset, such as GCU3StoreReward, supplies.
 */
using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.GCU3.Catalogs;

using UnityEngine;

namespace Drasario.GCU3
{
    [System.Serializable]
    public abstract class IStoreReward : ScriptableObject
    {
        public abstract DrasarioGUID DLCIdentifier { get; }
        public abstract LocalizedString RewardLocalizedString { get; }
        public abstract IReward Reward { get; }
    }
}
