/*
 * A vehicle input controller that adds camera and radio input slots on top of the assistance
 * mixer. The constructor passes the three assistance ratios to the base class and creates one
 * control object per slot. The properties have getters only, so the same instances last for the
 * controller's lifetime and callers change their state in place.
 */
namespace Drasario.GCU3.InputController {
	using Drasario.Vehicle;
	using Drasario.GCU3.GameController;

	public sealed class GCU3VehicleInputController : AssistanceInputControllerMixer {
		private OrbitalCameraInputControl _orbitalCamera = null;
		public OrbitalCameraInputControl OrbitalCamera {
			get { return this._orbitalCamera; }
		}

		private CockpitCameraInputControl _cockpitCamera = null;
		public CockpitCameraInputControl CockpitCamera {
			get { return this._cockpitCamera; }
		}

		private RadioInputControl _radioNext = null;
		public RadioInputControl RadioNext {
			get { return this._radioNext; }
		}
		/// <summary>
		/// Previous has its own control instance, separate from Next, so each direction keeps its
		/// own request and disable flag.
		/// </summary>
		private RadioInputControl _radioPrevious = null;
		public RadioInputControl RadioPrevious {
			get { return this._radioPrevious; }
		}

		public GCU3VehicleInputController(float throttleAssistanceRatio, float brakingAssistanceRatio, float steeringAssistanceRatio): base(throttleAssistanceRatio, brakingAssistanceRatio, steeringAssistanceRatio) {
			this._orbitalCamera = new OrbitalCameraInputControl();
			this._cockpitCamera = new CockpitCameraInputControl();
			this._radioNext = new RadioInputControl();
			this._radioPrevious = new RadioInputControl();
		}
	}
}
