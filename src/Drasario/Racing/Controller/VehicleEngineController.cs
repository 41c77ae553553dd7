using System;
using System.Collections.Generic;
using Drasario.Common.Inputs;
using Drasario.Core.Inputs;
using Drasario.Vehicle;

namespace Drasario.Racing.Controller
{
	/// <summary>
	/// Contains and manages vehicle engine stuff in input coming from other literal controllers (fuel, turbo (boost)...).
	/// </summary>
	public class VehicleEngineController : IBaseVehicleActionController
	{
		// List of registered engines control handlers.
		private List<IEngineControlHandler> _engineControlHandlers = new List<IEngineControlHandler>();

		/// <summary>
		/// The handler list is null after this, so no further add, remove or update calls may
		/// follow.
		/// </summary>
		public override void Delete()
		{
			if (_engineControlHandlers != null)
			{
				_engineControlHandlers.Clear();
				_engineControlHandlers = null;
			}

			base.Delete();
		}

		/// <summary>
		/// Tries to add the engine control hanlder.
		/// </summary>
		/// <param name="handler">Handler.</param>
		public bool TryAddEngineControlHandler(IEngineControlHandler handler)
		{
			// Duplicates are rejected, so a handler is enabled and listed at most once.
			if (!_engineControlHandlers.Contains(handler))
			{
				handler.IsEngineHandlerEnabled = true;
				
				_engineControlHandlers.Add(handler);
				
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Tries to remove the engine control hanlder.
		/// </summary>
		/// <param name="handler">Handler.</param>
		public bool TryRemoveEngineControlHandler(IEngineControlHandler handler)
		{
			if (_engineControlHandlers.Remove(handler))
			{
				handler.IsEngineHandlerEnabled = false;
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Every handler's TryUpdate runs in list order until one returns true. That first one
		/// drives the pedal, so registration order sets priority.
		/// </summary>
		protected override void UpdateVehicleInput(VehicleInputController inputController)
		{
			// Engine controls are registered in the controlmanager with different priorities
			IEngineControlHandler selectedHandler = null;
			
			for (int i = 0; i < _engineControlHandlers.Count; i++)
			{
				if (_engineControlHandlers[i].TryUpdate())
				{
					selectedHandler = _engineControlHandlers[i];
						
					break;
				}
			}
			
			if (!inputController.Engine.IsControlDisabled)
			{
				if (selectedHandler != null)
				{
					// The raw value is stored only while control is enabled. When disabled,
					// RawPedalPosition keeps its last value.
					inputController.Engine.RawPedalPosition = selectedHandler.RetrieveEnginePedalRawInput();
					
					if (inputController.Engine.HasManualAcceleration)
					{
						inputController.Engine.PedalPosition = selectedHandler.EnginePedalPosition;
					}
					else
					{
						// The engine power should be 100% in automatic acceleration mode
						inputController.Engine.PedalPosition = 1.0f;
					}
				}
				else
				{
					// No handler is active, so the raw input is forced to zero.
					inputController.Engine.RawPedalPosition = 0.0f;
					
					// Manual acceleration.
					if (inputController.Engine.HasManualAcceleration)
					{
						inputController.Engine.PedalPosition = 0.0f;
					}
					// There is no engine control active.
					else if (inputController.Braking.PedalPosition == 0.0f)
					{
						// The engine power should be 100% when we're not braking.
						inputController.Engine.PedalPosition = 1.0f;
					}
				}
			}
			else
			{
				// Disabled control forces zero throttle whatever the handlers report.
				inputController.Engine.PedalPosition = 0.0f;
			}

			// callback
			for (int i = 0; i < _engineControlHandlers.Count; i++)
			{
				// Every handler is told the outcome, including those that lost priority, and
				// receives null when none was selected. The bool is true when the engine was
				// controllable this frame.
				_engineControlHandlers[i].OnEnginePedalPositionCommitted(selectedHandler, !inputController.Engine.IsControlDisabled);
			}
		}
		
		/// <summary>
		/// Both paths write the same value; the engine stays disabled while any preventer remains.
		/// </summary>
		protected override void AddVehicleInputPreventer(VehicleInputController inputController)
		{
			inputController.Engine.IsControlDisabled = !IsActionEnabled;
		}

		protected override void RemoveVehicleInputPreventer(VehicleInputController inputController)
		{
			inputController.Engine.IsControlDisabled = !IsActionEnabled;
		}
	}
}
