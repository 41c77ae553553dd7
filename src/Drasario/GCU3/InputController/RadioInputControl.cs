/*
 * Holds input state for one radio switch direction: a disable flag and a pending switch request.
 * Reset clears only the request, while ResetAll also re-enables the control.
 */
namespace Drasario.GCU3.InputController {
	using Drasario.Vehicle;

	public sealed class RadioInputControl: InputControl {
		private bool _isControlDisabled = false;
		public bool IsControlDisabled {
			get { return this._isControlDisabled; }
			set {
				this._isControlDisabled = value;
			}
		}
		
		/// <summary>
		/// Stays set until a reset or the setter clears it.
		/// </summary>
		private bool _switchResquested = false;
		public bool SwitchResquested {
			get { return this._switchResquested; }
			set {
				this._switchResquested = value;
			}
		}

		public void Reset() {
			this._switchResquested = false;
		}

		public void ResetAll() {
			this._isControlDisabled = false;
			this._switchResquested = false;
		}
	}
}
