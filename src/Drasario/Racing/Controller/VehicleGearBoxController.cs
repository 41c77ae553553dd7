using System;
using System.Collections.Generic;
using Drasario.Common.Inputs;
using Drasario.Core.Inputs;
using Drasario.Vehicle;
namespace Drasario.Racing.Controller
{
	/// <summary>
	/// Contains and manages gearbox stuff (shift etc...) in input coming from other literal controllers (clutch, handbrake...)
	/// </summary>
	public class VehicleGearBoxController : IBaseVehicleActionController
	{
		/// <summary>
		/// List of registered gearbox control handlers.
		/// </summary>
		private List<IGearboxControlHandler> _gearboxControlHandlers = new List<IGearboxControlHandler>();

		/// <summary>
		/// Gearbox type changed.
		/// </summary>
		private Action<GearBoxType> _gearboxTypeChangedEvent;
		/// <summary>
		/// Removing before adding keeps each handler subscribed at most once, so adding the same
		/// delegate twice still fires it only once per change.
		/// </summary>
		public event Action<GearBoxType> GearboxTypeChangedEvent
		{
			add
			{
				_gearboxTypeChangedEvent -= value;
				_gearboxTypeChangedEvent += value;
			}
			remove
			{
				_gearboxTypeChangedEvent -= value;
			}
		}

		/// <summary>
		/// Drops all listeners and handlers; the handler list is null afterwards, so the add,
		/// remove and update methods must not be called after this.
		/// </summary>
		public override void Delete()
		{
			_gearboxTypeChangedEvent = null;

			if (_gearboxControlHandlers != null)
			{
				_gearboxControlHandlers.Clear();
				_gearboxControlHandlers = null;
			}

			base.Delete();
		}

		/// <summary>
		/// Sets the gear box type.
		/// </summary>
		/// <param name="gearBoxtype">Gear box type.</param>
		public void SetGearBoxType(GearBoxType gearBoxtype, VehicleInputController inputController)
		{
			// While the gearbox is disabled, the type is kept and listeners are not notified.
			if (!inputController.GearBox.IsControlDisabled)
			{
				inputController.GearBox.Type = gearBoxtype;

				if (_gearboxTypeChangedEvent != null)
				{
					_gearboxTypeChangedEvent.Invoke(inputController.GearBox.Type);
				}
			}
		}

		/// <summary>
		/// Tries to add the gearbox control hanlder.
		/// </summary>
		/// <param name="handler">Handler.</param>
		public bool TryAddGearboxControlHandler(IGearboxControlHandler handler)
		{
			// Duplicates are rejected, so a handler appears at most once and is enabled only on
			// its first add.
			if (!_gearboxControlHandlers.Contains(handler))
			{
				handler.IsGearboxHandlerEnabled = true;
				
				_gearboxControlHandlers.Add(handler);
				
				return true;
			}

			return false;
		}

		/// <summary>
		/// Tries to remove the gearbox control hanlder.
		/// </summary>
		/// <param name="handler">Handler.</param>
		public bool TryRemoveGearboxControlHandler(IGearboxControlHandler handler)
		{
			// The handler is disabled only if it was actually registered; removing an unknown
			// handler changes nothing and returns false.
			if (_gearboxControlHandlers.Remove(handler))
			{
				handler.IsGearboxHandlerEnabled = false;
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Runs each update. With no registered handlers the gearbox state is left as it is, not
		/// reset.
		/// </summary>
		protected override void UpdateVehicleInput(VehicleInputController inputController)
		{
			if (!inputController.GearBox.IsControlDisabled)
			{
				// Gearbox doesn't change when the vehicle is not driven or when no gear controls are registered
				if (_gearboxControlHandlers.Count == 0)
				{
					return;
				}

				// Gear controls are registered in the controlmanager with different priorities
				IGearboxControlHandler selectedHandler = null;
				
				// Handlers are tried in registration order and the first whose TryUpdate returns
				// true wins, so earlier registrations take priority. The later ones are not
				// updated this frame.
				for (int i = 0; i < _gearboxControlHandlers.Count; i++)
				{
					if (_gearboxControlHandlers[i].TryUpdate())
					{
						selectedHandler = _gearboxControlHandlers[i];
						break;
					}
				}
				
				if (selectedHandler != null)
				{
					SetGearboxShift(inputController, selectedHandler.ShiftDown, selectedHandler.ShiftUp);
				}
				else
				{
					// No handler claimed the input this frame, so any shift from the previous
					// frame is cleared rather than repeated.
					inputController.GearBox.Reset();
				}
			}
			else
			{
				inputController.GearBox.Reset();
			}
		}

		/// <summary>
		/// Both the add and the remove paths write the same value, because IsActionEnabled already
		/// reflects the preventer set after the change. The gearbox stays disabled until the last
		/// preventer is removed.
		/// </summary>
		protected override void AddVehicleInputPreventer(VehicleInputController inputController)
		{
			inputController.GearBox.IsControlDisabled = !IsActionEnabled;
		}

		protected override void RemoveVehicleInputPreventer(VehicleInputController inputController)
		{
			inputController.GearBox.IsControlDisabled = !IsActionEnabled;
		}

		/// <summary>
		/// Sets the gearbox shift.
		/// </summary>
		/// <param name="down">If set to <c>true</c> down.</param>
		/// <param name="up">If set to <c>true</c> up.</param>
		private void SetGearboxShift(VehicleInputController inputController, bool down, bool up)
		{
			// Reset comes first so the shift flags never carry over from the last frame, even when
			// control is disabled and the flags are not written.
			inputController.GearBox.Reset();
			
			if (!inputController.GearBox.IsControlDisabled)
			{
				inputController.GearBox.ShiftDown = down;
				inputController.GearBox.ShiftUp = up;
			}
		}
	}
}
