/*
 * Holds input state for the cockpit camera: a disable flag, a 2D position, and the handler that
 * acts on them. All three are plain settable values with no checks. There are two reset levels:
 * Reset clears the position and handler, and ResetAll also re-enables the control.
 */
namespace Drasario.GCU3.InputController {
	using Drasario.Common.Inputs;
	using Drasario.GCU3.GameController;
	using UnityEngine;

	public sealed class CockpitCameraInputControl: InputControl {
		private bool _isControlDisabled = false;
		public bool IsControlDisabled {
			get { return this._isControlDisabled; }
			set {
				this._isControlDisabled = value;
			}
		}

		private Vector2 _position = Vector2.zero;
		public Vector2 Position {
			get { return this._position; }
			set {
				this._position = value;
			}
		}

		private ICockpitCameraControlHandler _handler = null;
		public ICockpitCameraControlHandler Handler {
			get { return this._handler; }
			set {
				this._handler = value;
			}
		}

		/// <summary>
		/// Leaves IsControlDisabled as it is, so a disabled control stays disabled across this
		/// reset.
		/// </summary>
		public void Reset() {
			this._position = Vector2.zero;
			this._handler = null;
		}

		public void ResetAll() {
			this._isControlDisabled = false;
			this._position = Vector2.zero;
			this._handler = null;
		}
	}
}
