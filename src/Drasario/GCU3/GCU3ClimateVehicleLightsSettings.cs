/*
 * Scene component that publishes its two flags through GraphicsSettingsContainer under one shared
 * type key. It registers while enabled and unregisters when disabled, in edit mode too because of
 * ExecuteAlways, and GCU3VehicleLighter reads ClimateNeedLights back through the same key.
 */
using Drasario.Graphics;

using UnityEngine;

namespace Drasario.GCU3
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class GCU3ClimateVehicleLightsSettings : MonoBehaviour, IGraphicsSettings
    {
        public static IGraphicsSettings.Type GraphicsSettingsType  = IGraphicsSettings.CreateType("GCU3ClimateNightSettings");
        
        [SerializeField]
        public bool ClimateNeedLights;
        [SerializeField] 
        public bool UseDLSSSPresetI;
        
        private void OnEnable()
        {
            GraphicsSettingsContainer.Register<GCU3ClimateVehicleLightsSettings>(GraphicsSettingsType, this);
        }

        private void OnDisable()
        {
            GraphicsSettingsContainer.Unregister<GCU3ClimateVehicleLightsSettings>(GraphicsSettingsType, this);
        }
    }
}
