/*
 * Builds a list of LegacyFourWheelElementParamsData from a FourWheelElementParamsData container,
 * keeping the source's order.
 */
using System.Collections.Generic;
using Drasario.Serialization;
using UnityEngine;


namespace Drasario.Vehicle.Legacy
{
    public class LegacyFourWheelElementParamsDataContainer : ParamsDataContainer<LegacyFourWheelElementParamsData>
    {
        internal void Clone(ParamsDataContainer<FourWheelElementParamsData> source)
        {
            // A fresh list replaces any earlier entries, so repeated calls do not accumulate
            // items. Each entry is a new object filled by its Clone.
            _paramsDatas = new List<LegacyFourWheelElementParamsData>();
            
            foreach (var item in source.ParamsDatas)
            {
                LegacyFourWheelElementParamsData newItem = new LegacyFourWheelElementParamsData();
                newItem.Clone(item);
                _paramsDatas.Add(newItem);
            }
        }
    }
}
