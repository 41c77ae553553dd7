/*
 * Asset holding the list of gauge settings per part type and returning the entry for a given part
 * type id.
 */
using Drasario.Core;
using Drasario.Game;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [Drasario.Common.UseVisualElements]
    public class StatisticGaugesToShowByPartType : ScriptableObject
    {
        [SerializeField]
        private List<StatisticGaugesByPartTypeData> _gaugeToShowDataList = new List<StatisticGaugesByPartTypeData>();

        /// <summary>
        /// Linear scan that returns the first non-null entry with a matching id, so with duplicate
        /// ids the earlier entry wins; returns null when nothing matches.
        /// </summary>
        public StatisticGaugesByPartTypeData GetGaugeToShowFromPartTypeUniqueId(UniqueId partTypeUniqueId)
        {
            int numberOfData = _gaugeToShowDataList.Count;
            for (int i = 0; i < numberOfData; i++)
            {
                StatisticGaugesByPartTypeData dataTmp = _gaugeToShowDataList[i];
                if (dataTmp != null && dataTmp.PartTypeUniqueId == partTypeUniqueId)
                {
                    return dataTmp;
                }
            }
            return null;
        }
    }
}
