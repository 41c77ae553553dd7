/*
 * Holds one device model's graphics settings as a Unity ScriptableObject asset, created from the
 * editor's asset menu. Each value is a serialized field set in the inspector and read through a
 * get-only property, and this class applies none of them itself. Besides the base preset, it
 * stores vsync state and count, a frame limit, a refresh rate, the chosen upscaler, and separate
 * quality modes for TAA, DLSS, XeSS and FSR.
 */
using static Intel.XeSS;
using UnityEngine;
using Drasario.Graphics.AntiAliasing;
using Drasario.Graphics.FSR;
using Drasario.Graphics.Streamline;

namespace Drasario.GCU3.Graphics {
	/// <summary>
	/// Graphics settings for one device model, selected by DeviceModel.
	/// </summary>
	[CreateAssetMenu(fileName = "GCU3GraphicsDevicePreset", menuName = "Drasario/GCU3/Graphics/GraphicsDevicePreset", order = 0)]
	public class GCU3GraphicsDevicePreset: ScriptableObject {
		[SerializeField]
		private string _deviceModel;
		/// <summary>
		/// Returns the serialized string as stored, with no comparison or normalization done here.
		/// </summary>
		public string DeviceModel { get { return this._deviceModel; } }
		
		[SerializeField]
		private GCU3GraphicsPreset _preset = default;
		public GCU3GraphicsPreset Preset { get { return this._preset; } }

		[SerializeField]
		private bool _vsyncEnabled = true;
		public bool VSyncEnabled { get { return this._vsyncEnabled; } }
		
		[SerializeField]
		private int _vSyncCount = 1;
		public int VSyncCount { get { return this._vSyncCount; } }

		[SerializeField]
		private int _frameLimiterNoVsync = 60;
		public int FrameLimiterNoVsync { get { return this._frameLimiterNoVsync; } }

		/// <summary>
		/// -1 is the default value here.
		/// </summary>
		[SerializeField]
		private int _refreshRate = -1;
		public int RefreshRate { get { return this._refreshRate; } }

		[SerializeField]
		private GCU3GraphicsPreset.GraphicsUpscalerType _upscaler = GCU3GraphicsPreset.GraphicsUpscalerType.XESS;
		public GCU3GraphicsPreset.GraphicsUpscalerType Upscaler { get { return this._upscaler; } }

		/// <summary>
		/// Unlike the earlier fields, the four quality fields are public, so other code can also
		/// assign them directly; the properties only read them.
		/// </summary>
		[SerializeField]
		public AntiAliasingQuality.TAAQualityMode _taaQuality = default;
		public AntiAliasingQuality.TAAQualityMode TaaQuality { get { return this._taaQuality; } }

		[SerializeField]
		public StreamlinePlugin.DLSSMode _dlssQuality = StreamlinePlugin.DLSSMode.MaxQuality;
		public StreamlinePlugin.DLSSMode DlssQuality { get { return this._dlssQuality; } }

		[SerializeField]
		public xess_quality_settings_t _xessQuality = xess_quality_settings_t.XESS_QUALITY_SETTING_BALANCED;
		public xess_quality_settings_t XessQuality { get { return this._xessQuality; } }
		
		[SerializeField]
		public FSRPlugin.Quality _fsrQuality = FSRPlugin.Quality.Balanced;
		public FSRPlugin.Quality FsrQuality { get { return this._fsrQuality; } }
	}
}
