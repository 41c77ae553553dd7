/*
 * A ScriptableObject asset that maps vehicle model ids to the CarPartOpenerParameters asset
 * describing that car's openable parts.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Common;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.GCU3.Vehicles.PartsOpener
{
    [UseVisualElements]
    public class GCU3PartOpenerCarLinker : ScriptableObject
    {
        [SerializeField] private List<PartOpenerData> _partOpenerDatas = new();
        
        /// <summary>
        /// Returns the first entry whose ModelId equals modelId, so later duplicates are ignored.
        /// With no match, the out value is null and the result is false.
        /// </summary>
        public bool TryGetCarPartOpenerFromId(in UniqueId modelId, out CarPartOpenerParameters carPartOpenerParameters)
        {
            foreach (var partOpenerData in _partOpenerDatas)
            {
                if (partOpenerData.ModelId == modelId)
                {
                    carPartOpenerParameters = partOpenerData.CarPartOpenerParameters;
                    return true;
                }
            }
            
            carPartOpenerParameters = null;
            return false;
        }
    }
}
