namespace Drasario.GCU3.UI
{
    using Drasario.GCU3.Vehicle;

    /// <summary>
    /// Construction and state of <see cref="PrefixVehicleSelectionDataElement"/>: a vehicle selection element whose
    /// title starts with a given prefix.
    /// </summary>
    public sealed partial class PrefixVehicleSelectionDataElement
    {
        private string _prefix;

        public PrefixVehicleSelectionDataElement(in string prefix, in GCU3VehicleSaveData vehicleSaveData, in bool isCurrentVehicle = false,
            in bool isFirstSelectedOverride = false, in int? specificPlayerIndex = null) :
            base(in vehicleSaveData, in isCurrentVehicle, in isFirstSelectedOverride, in specificPlayerIndex)
        {
            _prefix = prefix;
        }
    }
}
