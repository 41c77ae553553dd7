/*
 * Serializable price record for one vehicle model, pairing the model with its vehicle description,
 * a visual score and a list of currency costs; Label and ToString show the model name, or an empty
 * string when it is null.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.GCU3.Game;
using Drasario.Serialization;

namespace Drasario.GCU3.Currency
{
    [Serializable]
    public struct VehicleModelCurrency
    {
        [DtdSerializeField] public UniqueId VehicleDescriptionId;
        [DtdSerializeField] public string VehicleDescriptionName;
        [DtdSerializeField] public UniqueId VehicleModelId;
        [DtdSerializeField] public string VehicleModelName;
        [DtdSerializeField] public int VisualScore;
        [DtdSerializeField] public List<GCU3Currency> VehicleModelPrice;
        
        public string Label  => VehicleModelName ?? "";

        public VehicleModelCurrency(UniqueId vehicleDescriptionId, string vehicleDescriptionName, UniqueId vehicleModelId, string vehicleModelName, int visualScore, List<GCU3Currency> vehiclePaintPrice)
        {
            VehicleDescriptionId = vehicleDescriptionId;
            VehicleDescriptionName = vehicleDescriptionName;
            VehicleModelId = vehicleModelId;
            VehicleModelName = vehicleModelName;
            VisualScore = visualScore;
            // The constructor's vehiclePaintPrice argument becomes the model price, and the list
            // reference is kept as given.
            VehicleModelPrice = vehiclePaintPrice;
        }

        public override string ToString() => Label;
    }
}
