using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Shows the gear as an <seealso cref="Image"/> sprite.
    /// Feed it the gear sensor (0 neutral, negatives reverse).
    /// <summary>
#if DRASARIO_ASSET_USAGE
    [Common.AssetUsage(Common.AssetEnvironment.Game, typeof(DashboardGearSprites))]
#endif
    public sealed class DashboardGearSprites : IDashboardSimpleComponent
    {
        [SerializeField]
        private Image _image = null;

        [SerializeField]
        [Tooltip("Sprites of gears 1, 2, 3... (the last one is kept for higher gears).")]
        private Sprite[] _gearSprites = new Sprite[0];

        [SerializeField]
        private Sprite _reverseSprite = null;

        [SerializeField]
        private Sprite _neutralSprite = null;

        private int _shownGear = int.MinValue;

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);
            _shownGear = int.MinValue;
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if (Sensor == null || _image == null)
            {
                return;
            }

            int gear = Mathf.Max(Mathf.RoundToInt(Sensor.RetrieveValue()), -1);

            if (gear == _shownGear)
            {
                return;
            }

            _shownGear = gear;

            Sprite sprite;
            if (gear < 0)
            {
                sprite = _reverseSprite;
            }
            else if (gear == 0 || _gearSprites.Length == 0)
            {
                sprite = _neutralSprite;
            }
            else
            {
                sprite = _gearSprites[Mathf.Min(gear, _gearSprites.Length) - 1];
            }

            _image.sprite = sprite;
            _image.enabled = sprite != null;
        }
    }
}
