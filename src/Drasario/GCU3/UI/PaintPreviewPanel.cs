/*
 * Draws a small swatch for a vehicle paint or wheel setting using four Images: base color A, an
 * optional base color B, metallic flakes and clear coat. Initialize chooses a branch by the
 * runtime type of the settings. In each branch it sets the colors and toggles the images, so
 * layers left over from an earlier settings object are hidden. A null or unsupported settings
 * object is logged and leaves the images as they were.
 */
using Drasario.Common;
using Drasario.Racing.Catalogs;
using Drasario.GCA.Racing.Catalogs;
using Drasario.GCU3.Racing.Catalogs;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
	public class PaintPreviewPanel : MonoBehaviour
	{
		[SerializeField]
		private Image _baseColorImageA;
		[SerializeField]
		private Image _baseColorImageB;
		[SerializeField]
		private Image _metallicFlakesImage;
		[SerializeField]
		private Image _clearCoatImage;

		public void Initialize(in IPaintSettings paintSettings)
		{
			if (paintSettings == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.UI>($"{nameof(PaintPreviewPanel)}: paintSettings is null !");
				return;
			}

			if (paintSettings is GCAVehiclePaintSettings gcaVehiclePaintSettings)
			{
				_baseColorImageA.color = gcaVehiclePaintSettings.BaseColor;

				_metallicFlakesImage.gameObject.SetActive(false);

				bool isClearCoatEnabled = gcaVehiclePaintSettings.ClearCoatSettings != null;
				_clearCoatImage.gameObject.SetActive(isClearCoatEnabled);
				if (isClearCoatEnabled)
				{
					// For this type the clear coat shows only whether it is present, at full
					// opacity, and keeps the Image's own RGB.
					Color clearCoatColor = _clearCoatImage.color;
					clearCoatColor.a = 1.0f;
					_clearCoatImage.color = clearCoatColor;
				}
				// _baseColorImageB is an optional reference, and only GCU3 wheel settings make it
				// visible.
				if (_baseColorImageB != null)
				{
					_baseColorImageB.gameObject.SetActive(false);
				}
			}
			else if (paintSettings is GCAVehicleWheelSettings gcaVehicleWheelSettings)
			{
				_baseColorImageA.color = gcaVehicleWheelSettings.PaintAColor;

				_metallicFlakesImage.gameObject.SetActive(false);

				_clearCoatImage.gameObject.SetActive(true);
				Color clearCoatColor = _clearCoatImage.color;
				clearCoatColor.a = 1.0f;
				_clearCoatImage.color = clearCoatColor;

				if (_baseColorImageB != null)
				{
					_baseColorImageB.gameObject.SetActive(false);
				}
			}
			else if (paintSettings is GCU3VehiclePaintSettings gcu3VehiclePaintSettings)
			{
				_baseColorImageA.color = gcu3VehiclePaintSettings.BaseColor;

				// Flakes are shown only when their density is positive, so settings with density 0
				// hide the flakes layer.
				bool isMetallicFlakesEnabled = gcu3VehiclePaintSettings.MetallicFlakesSettings != null 
					&& gcu3VehiclePaintSettings.MetallicFlakesSettings.FlakesDensity > 0.0f;
				_metallicFlakesImage.gameObject.SetActive(isMetallicFlakesEnabled);
				if (isMetallicFlakesEnabled)
				{
					Color flakesColor = gcu3VehiclePaintSettings.MetallicFlakesSettings.FlakesColor;
					// Roughness becomes the alpha: a roughness of 0.3 gives a flakes layer at 30%
					// opacity.
					flakesColor.a = gcu3VehiclePaintSettings.MetallicFlakesSettings.FlakesRoughness;
					_metallicFlakesImage.color = flakesColor;
				}

				bool isClearCoatEnabled = gcu3VehiclePaintSettings.ClearCoatSettings != null
					&& gcu3VehiclePaintSettings.ClearCoatSettings.ClearCoat > 0.0f;
				_clearCoatImage.gameObject.SetActive(isClearCoatEnabled);
				if (isClearCoatEnabled)
				{
					Color clearCoatColor = _clearCoatImage.color;
					// The clear coat amount drives the alpha. For example, 0.5 gives half opacity,
					// and 0 has already hidden the layer through the check above.
					clearCoatColor.a = gcu3VehiclePaintSettings.ClearCoatSettings.ClearCoat;
					_clearCoatImage.color = clearCoatColor;
				}

				if (_baseColorImageB != null)
				{
					_baseColorImageB.gameObject.SetActive(false);
				}
			}
			else if (paintSettings is GCU3VehicleWheelSettings gcu3VehicleWheelSettings)
			{
				_baseColorImageA.color = gcu3VehicleWheelSettings.PaintAColor;

				if (_baseColorImageB != null)
				{
					_baseColorImageB.gameObject.SetActive(true);
					_baseColorImageB.color = gcu3VehicleWheelSettings.PaintBColor;
				}

				_metallicFlakesImage.gameObject.SetActive(false);

				_clearCoatImage.gameObject.SetActive(true);
				Color clearCoatColor = _clearCoatImage.color;
				clearCoatColor.a = 1.0f;
				_clearCoatImage.color = clearCoatColor;
			}
			else
			{
				// No image is changed for an unrecognized type.
				IDrasarioLogger.LogError<GCU3Tags.UI>($"Unknown settings type '{paintSettings.GetType().Name}'");
			}
		}
	}
}
