/*
 * Serializable price record shared by paints and vehicle parts: it ties an item id to its owning
 * vehicle description and type, a visual score and a list of currency costs. Label joins the three
 * names with commas, e.g. "Coupe, Spoiler, Carbon"; a null name contributes an empty string
 * because string concatenation treats null as empty.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.GCU3.Game;
using Drasario.Serialization;

namespace Drasario.GCU3.Currency
{
    [Serializable]
    public struct VehicleItemCurrencyData
    {
        [DtdSerializeField] public UniqueId VehicleDescriptionId;
        [DtdSerializeField] public string VehicleDescriptionName;
        [DtdSerializeField] public UniqueId TypeId;
        [DtdSerializeField] public string TypeName;
        [DtdSerializeField] public UniqueId VehicleItemId;
        [DtdSerializeField] public string VehicleItemName;
        [DtdSerializeField] public string VehicleItemLocalizedNameKey;
        [DtdSerializeField] public int VisualScore;
        [DtdSerializeField] public List<GCU3Currency> VehicleItemPrice;
        
        public string Label  => VehicleDescriptionName + ", " + TypeName + ", " + VehicleItemName;

        public VehicleItemCurrencyData(UniqueId vehicleModelId, string vehicleModelName, UniqueId typeId, string typeName, UniqueId vehicleItemId, string vehicleItemName, string vehicleItemLocalizedNameKey, int visualScore, List<GCU3Currency> vehicleItemPrice)
        {
            // The vehicleModelId and vehicleModelName parameters fill the VehicleDescription
            // fields.
            VehicleDescriptionId = vehicleModelId;
            VehicleDescriptionName = vehicleModelName;
            TypeId = typeId;
            TypeName = typeName;
            VehicleItemId = vehicleItemId;
            VehicleItemName = vehicleItemName;
            VehicleItemLocalizedNameKey = vehicleItemLocalizedNameKey;
            VisualScore = visualScore;
            // The price list reference is stored, not copied.
            VehicleItemPrice = vehicleItemPrice;
        }

        public override string ToString() => Label;
    }
}
