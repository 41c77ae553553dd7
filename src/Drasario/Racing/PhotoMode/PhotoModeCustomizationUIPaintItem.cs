using System;
using Drasario.Common;
using Drasario.GCU3.Racing.Catalogs;
using Drasario.Racing.Catalogs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.Racing.PhotoMode
{
	/// <summary>
	/// UI that allows player to interact with hypotetical VehicleActor customizations.
	/// </summary>
	public class PhotoModeCustomizationUIPaintItem : UIBehaviour
    {
		[SerializeField]
		private Image _coloredImage;

		[SerializeField]
		private Button _button;

        private VehiclePaintPalette _paint;
        /// <summary>
        /// Plain delegate exposed through an event, so only this item can raise it.
        /// </summary>
        private Action<PhotoModeCustomizationUIPaintItem> _paintChosenEvent;

        public event Action<PhotoModeCustomizationUIPaintItem> PaintChosen
        {
            add { _paintChosenEvent += value; }
            remove { _paintChosenEvent -= value; }
        }

        public VehiclePaintPalette Paint => _paint;
		protected override void Awake()
		{
			base.Awake();
			if(_button != null)
			{
				// A missing button leaves the item shown but not clickable.
				_button.onClick.AddListener(OnClick);
			}
		}

		protected override void OnDestroy()
		{
			// The null-conditional skips a field unset in the inspector, but not a Unity object
			// that is already destroyed.
			_button?.onClick?.RemoveListener(OnClick);
			_paint = null;
			base.OnDestroy();
		}

		public void Display(VehiclePaintPalette paint)
		{
			_paint = paint;
			// A null paint throws here before the null-conditional check below is reached.
			if (_coloredImage != null && _paint.ZonedPaints.Count > 0)
			{
				// A game paint shows its base color and a paint without settings magenta; settings
				// of another type leave the image color as set on the prefab.
				if (_paint?.ZonedPaints[0]?.PaintSettings == null)
				{
					IDrasarioLogger.Log<RacingTags.PhotoMode>($"_paint {_paint} is of unknown type, a magenta color will be displayed.", null);
					// Magenta is meant to stand out in the panel.
					_coloredImage.color = Color.magenta;
				}
				else if (_paint.ZonedPaints[0].PaintSettings is GCU3VehiclePaintSettings paintSettings)
				{
					_coloredImage.color = paintSettings.BaseColor;
				}
			}
		}

		private void OnClick()
        {
            _paintChosenEvent?.Invoke(this);
        }
    }
}
