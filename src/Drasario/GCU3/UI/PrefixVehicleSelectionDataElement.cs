/*
 * Vehicle selection entry whose title is the base title with a stored prefix placed in front;
 * Delete clears that prefix before the base cleanup.
 */
namespace Drasario.GCU3.UI
{
    using Drasario.GCU3.GameModes.Modules;

    public sealed partial class PrefixVehicleSelectionDataElement : GameModes.Modules.RaceSelectionData.VehicleSelectionDataElement
    {
        public override string TitleText => $"{_prefix}{base.TitleText}";
        
        public override void Delete()
        {
            _prefix = null;
            base.Delete();
        }
    }
}
