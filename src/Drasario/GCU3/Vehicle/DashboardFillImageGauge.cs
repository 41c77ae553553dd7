using UnityEngine;

using UnityEngine.UI;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// A simple <see cref="Image"/> filler used
    /// <summary>
#if DRASARIO_ASSET_USAGE
    [Common.AssetUsage(Common.AssetEnvironment.Game, typeof(DashboardFillImageGauge))]
#endif
    [HelpURL("https://docs.example/wiki/spaces/EN/pages/2696904705/Dynamic+Dashboards#Dashboard-Fill-Image-Gauge")]
    public sealed class DashboardFillImageGauge : DashboardGauge
    {
        [SerializeField]
        private Image _imageToFill;

        protected override void SetGauge(float value)
        {
            if (_imageToFill != null)
            {
                if (_imageToFill.type != Image.Type.Filled)
                {
                    _imageToFill.type = Image.Type.Filled;
                }
                value = Mathf.Clamp01(value);

                _imageToFill.fillAmount = value;
            }
            else
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.Vehicle>(
                    GetType().ToString(),
                    $"Could not find image to fill",
                    null);
            }
        }
    }
}
