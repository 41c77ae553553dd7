/*
 * Passive that reports a dynamic characteristic boost as unlocked when the target part has a
 * positive level and a listed characteristic.
 */
using Drasario.Serialization;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Graphics;
using Drasario.Game.Save;
using Drasario.Racing.Catalogs;
using Drasario.GCU3.UI;
using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3
{
    public class UnlockDynamicCharacteristicBoost : IUnlockPassive
    {
        [DtdSerializeField] private List<DynamicCharacteristic> _dynamicCharacteristicList = new List<DynamicCharacteristic>();

        /// <summary>
        /// Returns true only for a DynamicBoostData whose PartLevel is above 0 and whose
        /// characteristic is in the serialized list; any other target, a level of 0 or below, or an
        /// empty list gives false.
        /// </summary>
        public override bool IsUnlocked(System.Object objectTargeted)
        {
            DynamicBoostData dynamicBoostData;
            if (objectTargeted is DynamicBoostData)
            {
                dynamicBoostData = (DynamicBoostData)objectTargeted;
            }
            else
            {
                return false;
            }
            if (dynamicBoostData.PartLevel <= 0)
            {
                return false;
            }

            foreach (DynamicCharacteristic dynamicCharacteristic in _dynamicCharacteristicList)
            {
                if (dynamicCharacteristic == dynamicBoostData.DynamicCharacteristic)
                {
                    return true;
                }
            }
            return false;            
        }

        /// <summary>
        /// Pairs a characteristic with a part level; being a struct, it is boxed when passed to
        /// IsUnlocked.
        /// </summary>
        public struct DynamicBoostData
        {
            public DynamicCharacteristic DynamicCharacteristic;
            public int PartLevel;

            public DynamicBoostData(DynamicCharacteristic dynamicCharacteristic, int partLevel)
            {
                DynamicCharacteristic = dynamicCharacteristic;
                PartLevel = partLevel;
            }
        }
    }
}
