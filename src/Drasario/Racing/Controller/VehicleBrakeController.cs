using System;
using System.Collections.Generic;
using Drasario.Common.Inputs;
using Drasario.Core.Inputs;
using Drasario.Vehicle;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Contains and manages braking stuff in input coming from other literal controllers (retarder, handbrake...).
    /// </summary>
	public class VehicleBrakeController : IBaseVehicleActionController
	{
		/// <summary>
		/// List of registered brake control handlers.
		/// </summary>
		private List<IBrakeControlHandler> _brakeControlHandlers = new List<IBrakeControlHandler>();
		
		// Multiplies input coming in from the joypad controller (or others)
		private float _handbrakeStrength = 1.0f;

		/// <summary>
		/// The handler list is null after this; further add, remove or update calls are not
		/// allowed.
		/// </summary>
		public override void Delete()
		{
			if (_brakeControlHandlers != null)
			{
				_brakeControlHandlers.Clear();
				_brakeControlHandlers = null;
			}

			base.Delete();
		}

		/// <summary>
		/// Tries to add the brake control handler.
		/// </summary>
		/// <returns><c>true</c>, if add succeeded, <c>false</c> otherwise.</returns>
		/// <param name="handler">Handler.</param>
		public bool TryAddBrakeControlHandler(IBrakeControlHandler handler)
		{
			// Duplicates are rejected; each handler is enabled and listed at most once.
			if (!_brakeControlHandlers.Contains(handler))
			{
				handler.IsBrakeHandlerEnabled = true;
				
				_brakeControlHandlers.Add(handler);
				
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Tries to remove the brake control handler.
		/// </summary>
		/// <returns><c>true</c>, if remove succeeded, <c>false</c> otherwise.</returns>
		/// <param name="handler">Handler.</param>
		public bool TryRemoveBrakeControlHandler(IBrakeControlHandler handler)
		{
			if (_brakeControlHandlers.Remove(handler))
			{
				handler.IsBrakeHandlerEnabled = false;
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// With no registered handlers nothing is written and no commit callbacks fire, so the
		/// braking state keeps its last values.
		/// </summary>
		protected override void UpdateVehicleInput(VehicleInputController inputController)
		{
			int brakeHandlersCount = _brakeControlHandlers.Count;

			if (brakeHandlersCount == 0)
			{
				return;
			}

			// Look for a driving control hander
			IBrakeControlHandler selectedHandler = null;
			// The first handler whose TryUpdate returns true wins; registration order is priority.
			for (int i = 0; i < brakeHandlersCount; i++)
			{
				if (_brakeControlHandlers[i].TryUpdate())
				{
					selectedHandler = _brakeControlHandlers[i];
					break;
				}
			}

			// A control handler has been selected
			if (!inputController.Braking.IsControlDisabled)
			{
				if (selectedHandler != null)
				{
					// Named arguments keep the processed and raw values from being swapped, since
					// both are floats.
					Brake(inputController,
					      brakePedalPosition: selectedHandler.BrakePedalPosition,
					      rawBrakePedalPosition: selectedHandler.RetrieveBrakePedalRawValue());
					
					Handbrake(inputController,
					          handbrakePedalPosition: selectedHandler.HandbrakePosition,
					          rawHandbrakePedalPosition: selectedHandler.RetrieveHandBrakeRawValue());
				}
				// No control handler
				else
				{
					// Without an active handler, both brake and handbrake are released to zero,
					// raw values included.
					Brake(inputController,
					      brakePedalPosition: 0.0f,
					      rawBrakePedalPosition: 0.0f);
					
					Handbrake(inputController,
					          handbrakePedalPosition: 0.0f,
					          rawHandbrakePedalPosition: 0.0f);
				}
			}
			
			// Callbacks run even while braking is disabled, with the enabled flag false, so
			// handlers can react to being ignored.
			for (int i = 0; i < brakeHandlersCount; i++)
			{
				_brakeControlHandlers[i].OnBrakingPedalPositionCommitted(selectedHandler, !inputController.Braking.IsControlDisabled);
                _brakeControlHandlers[i].OnHandbrakeCommitted(selectedHandler, !inputController.Braking.IsControlDisabled);
			}
		}

		/// <summary>
		/// Brake the vehicle.
		/// </summary>
		/// <param name="rawBrakePedalPosition">The brake value.</param>
		private void Brake(VehicleInputController inputController, float brakePedalPosition, float rawBrakePedalPosition)
		{
            // The raw value is written even when control is disabled. Callers from
            // UpdateVehicleInput only reach here while enabled.
            inputController.Braking.RawPedalPosition = rawBrakePedalPosition;
			
			if (!inputController.Braking.IsControlDisabled)
			{
                inputController.Braking.PedalPosition = brakePedalPosition;
			}
		}

		/// <summary>
		/// Triggers the vehicle handbrake.
		/// </summary>
		/// <param name="rawHandbrakePedalPosition">The handbrake value</param>
		private void Handbrake(VehicleInputController inputController, float handbrakePedalPosition, float rawHandbrakePedalPosition)
		{
			inputController.Braking.RawHandbrakePosition = rawHandbrakePedalPosition;
			
			if (!inputController.Braking.IsControlDisabled)
			{
				// Handbrake strength scales the input. At the default 1.0 the position passes
				// through unchanged; 0.5 would turn a full pull of 1.0 into 0.5.
				inputController.Braking.HandbrakePosition = handbrakePedalPosition * _handbrakeStrength;
			}
		}

		/// <summary>
		/// Both paths write the same value; braking stays disabled while any preventer remains.
		/// </summary>
		protected override void AddVehicleInputPreventer(VehicleInputController inputController)
		{
			inputController.Braking.IsControlDisabled = !IsActionEnabled;
		}

		protected override void RemoveVehicleInputPreventer(VehicleInputController inputController)
		{
			inputController.Braking.IsControlDisabled = !IsActionEnabled;
		}
	}
}
