using Drasario.GCU3.UI;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Enable/disable a group of <see cref="ImageSpriteSwitcher"/>
    /// <summary>
#if DRASARIO_ASSET_USAGE
    [Common.AssetUsage(Common.AssetEnvironment.Game, typeof(DashboardMultiSpriteGauge))]
#endif
    [HelpURL("https://docs.example/wiki/spaces/EN/pages/2696904705/Dynamic+Dashboards#Dashboard-Multi-Sprite-Gauge")]
    public sealed class DashboardMultiSpriteGauge : DashboardGauge
    {
        public enum GaugeStyle
        {
            Fill,
            Level,
        }

        [SerializeField]
        private ImageSpriteSwitcher[] _imageSwitchers = null;

        [SerializeField]
        private GaugeStyle _gaugeStyle;

        public override void Initialize(DashboardDirector director)
        {
            for (int i = _imageSwitchers.Length, j = 0; j < i; j++)
            {
                _imageSwitchers[j].Switch(false);
            }

            base.Initialize(director);
        }

        protected override void SetGauge(float value)
        {
            int count = _imageSwitchers.Length;
            int enabledCount = Mathf.Clamp(Mathf.CeilToInt(value * (float)count),1, count);

            switch (_gaugeStyle)
            {
                case GaugeStyle.Fill:
                    {
                        for (int i = 0; i < count; i++)
                        {
                            _imageSwitchers[i].Switch(i < enabledCount);
                        }
                        break;
                    }
                case GaugeStyle.Level:
                    {
                        for (int i = 0; i < count; i++)
                        {
                            if (i == Mathf.Clamp(enabledCount - 1, 0, count))
                            {
                                _imageSwitchers[i].Switch(true);
                            }
                            else
                            {
                                _imageSwitchers[i].Switch(false);
                            }
                        }
                        break;
                    }
            }
        }
    }
}
