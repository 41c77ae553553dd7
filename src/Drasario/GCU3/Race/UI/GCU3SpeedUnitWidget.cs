/*
 * Refreshes the speed unit text whenever the unit system setting changes in the accessibility save
 * data. It subscribes after the base Start and unsubscribes in OnDestroy before the base cleanup.
 */
using Drasario.Core.UI;
using Drasario.GCU3.Game.Save;

namespace Drasario.GCU3.Race.UI
{
    public class GCU3SpeedUnitWidget : SpeedUnitWidget
    {
        private GCU3AccessibilitySaveData _accessibilitySaveData;

        private void OnUnitSystemModified(GCU3UnitSystem newUnitSystem)
        {
            UpdateUnitText();
        }

        protected override void Start()
        {
            base.Start();
            _accessibilitySaveData = TrueSingleton<Save.GCU3SaveStrategy>.Instance.GetModule<GCU3OptionsSaveModule>().OptionsSaveData.AccessibilitySaveData;
            _accessibilitySaveData.UnitSystemModified += OnUnitSystemModified;
        }

        protected override void OnDestroy()
        {
            if (_accessibilitySaveData != null)
            {
                _accessibilitySaveData.UnitSystemModified -= OnUnitSystemModified;
                _accessibilitySaveData = null;
            }
            base.OnDestroy();
        }
    }
}
