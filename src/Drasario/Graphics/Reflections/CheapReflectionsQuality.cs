/*
 * Quality asset for the reflections module that stores global reflection settings, ray-marcher
 * settings, the denoiser choice with its preset and settings, and the full-resolution fallback
 * flag, all exposed as read-only properties.
 */
using Drasario.Common.Quality;
using Drasario.Graphics.Denoisers;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Tools;
using UnityEngine;

namespace Drasario.Graphics.Reflections
{
	[CreateAssetMenu(fileName = "CheapReflectionsQuality", menuName = "Drasario/Graphics/SRP/Quality/CheapReflectionsQuality")]
	public class CheapReflectionsQuality : Drasario.Common.Quality.Quality
	{
		public enum ReflectionsDenoiserType
		{
			None = 0,
			NRD_Reblur = 1,
			NRD_Relax  = 2,
			ReflectionsDenoiser = 3,
		}

		[SerializeField]
		private ReflectionsQuality _globalQuality = ReflectionsQuality.Default;

		[SerializeField]
		private RayMarcherQuality _rayMarcherQuality = RayMarcherQuality.Default;

		[SerializeField]
		private ReflectionsDenoiserType _denoiserType = ReflectionsDenoiserType.NRD_Reblur;

		[SerializeField]
		private ReflectionsDenoiser.Preset _denoiserPreset = ReflectionsDenoiser.Preset.Balanced;

		[SerializeField]
		private ReflectionsDenoiser.Settings _denoiserSettings = ReflectionsDenoiser.Settings.Default;

		/// <summary>
		/// Only takes effect when the global resolution factor is above 1.
		/// </summary>
		[SerializeField]
		private bool _applyFullResFallback = true;

		public ReflectionsQuality GlobalQuality                          => _globalQuality;
		public RayMarcherQuality RayMarcherQuality                       => _rayMarcherQuality;
		public ReflectionsDenoiserType DenoiserType                      => _denoiserType;
		public ReflectionsDenoiser.Preset DenoiserPreset                 => _denoiserPreset;
		public ReflectionsDenoiser.Settings DenoiserSettings             => _denoiserSettings;
		public bool ApplyFullResFallback                                 => _applyFullResFallback;


		/// <summary>
		/// The preset is always recorded, but Custom keeps the current hand-edited settings, while
		/// any other preset overwrites them with the preset's values.
		/// </summary>
		public void ApplyDenoiserPreset(ReflectionsDenoiser.Preset preset)
		{
			_denoiserPreset = preset;
			if (preset == ReflectionsDenoiser.Preset.Custom)
				return;

			_denoiserSettings = ReflectionsDenoiser.GetPresetSettings(preset);
		}

	}
}
