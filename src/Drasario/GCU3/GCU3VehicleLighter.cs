/*
 * Vehicle lighter whose night test reads the registered climate lights settings, plus a flag set
 * from outside that forces night.
 */
using Drasario.Graphics;
using Drasario.Racing.Rendering;

namespace Drasario.GCU3
{
    public sealed class GCU3VehicleLighter : VehicleLighter
    {
        private bool IsNightForced => _isInVehicleLightTrigger;
        private bool _isInVehicleLightTrigger = false;

        
        protected override bool IsNight()
        {
            var climateSettings = GraphicsSettingsContainer.Get<GCU3ClimateVehicleLightsSettings>(GCU3ClimateVehicleLightsSettings.GraphicsSettingsType);
            // With no registered settings, or a destroyed one, this is false even when night is
            // forced.
            return climateSettings && (IsNightForced || climateSettings.ClimateNeedLights);
        }
        
        public void SetVehicleLightTriggerState(bool isNightForced)
        {
            _isInVehicleLightTrigger = isNightForced;
        }
    }
}
