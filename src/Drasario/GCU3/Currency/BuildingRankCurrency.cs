/*
 * Serializable record pairing a building blueprint rank with its price list, found by RankUid.
 * Label and ToString build a display name from the blueprint name and rank index, e.g. "Hangar"
 * with rank 3 gives "Hangar - Rank 3".
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.GCU3.Currency
{
    [Serializable]
    public struct BuildingRankCurrency
    {
        [DtdSerializeField] public UniqueId BlueprintUid;
        [DtdSerializeField] public string BlueprintName;
        [DtdSerializeField] public UniqueId RankUid;
        [DtdSerializeField] public int RankIndex;
        [DtdSerializeField] public List<Game.GCU3Currency> RankPrice;
		
        public string Label  => $"{BlueprintName} - Rank {RankIndex}";

        public BuildingRankCurrency(UniqueId blueprintUid, string blueprintName, UniqueId rankUid, int rankIndex, List<Game.GCU3Currency> rankPrice)
        {
            BlueprintUid = blueprintUid;
            BlueprintName = blueprintName;
            RankUid = rankUid;
            RankIndex = rankIndex;
            // Stores the caller's list reference as is, so later changes to that list show up in
            // this price.
            RankPrice = rankPrice;
        }

        public override string ToString() => Label;
    }
}
