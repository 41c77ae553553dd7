/*
 * Base class for vehicle action controllers that passes generic input-controller calls on to typed
 * vehicle hooks. A set of preventer objects decides whether the action is enabled. AddPreventer
 * and RemovePreventer update that set first and then call the subclass hook, so the hook already
 * sees the new IsActionEnabled value. Update, AddPreventer and RemovePreventer cast the incoming
 * controller to VehicleInputController; when the cast fails they log an error instead of calling
 * the hook.
 */
using Drasario.Common;
using Drasario.Common.Inputs;
using Drasario.Core.Inputs;
using Drasario.Vehicle;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Base vehicle action controller.
    /// </summary>
	public abstract class IBaseVehicleActionController : IActionController, IDeletable
	{
		/// <summary>
		/// Action is disabled preventer.
		/// </summary>
		protected bool IsActionEnabled
		{
			get
			{
				// The action is enabled only while no preventer is registered, so a single
				// preventer is enough to disable it.
				return _isActionDisabled.IsEmpty();
			}
		}

		private Preventer<object> _isActionDisabled = new Preventer<object>();

		public virtual void Delete()
		{
			if (_isActionDisabled != null)
			{
				_isActionDisabled.Delete();
				// Because the field is nulled, a second Delete call does nothing; no other member
				// is meant to run after Delete.
				_isActionDisabled = null;
			}
		}

		/// <summary>
		/// Adds the preventer.
		/// </summary>
		/// <param name="inputController">Input controller.</param>
		public virtual void AddPreventer(object preventer, IInputController inputController)
		{
			// The preventer is recorded even when the cast below fails, so IsActionEnabled changes
			// whatever the controller type is.
			_isActionDisabled.Add(preventer);

			VehicleInputController vehicleInputController = inputController as VehicleInputController;

			if (vehicleInputController != null)
			{
				AddVehicleInputPreventer(vehicleInputController);
			}
			else
			{
				IDrasarioLogger.LogError<RacingTags>("Can't add preventer in BaseVehicleActionController on an InputController that is not a VehicleInputController");
			}
		}

		/// <summary>
		/// Removes the preventer.
		/// </summary>
		/// <param name="inputController">Input controller.</param>
		public virtual void RemovePreventer(object preventer, IInputController inputController)
		{
			// Removing the preventer before calling the hook lets the hook read the updated
			// IsActionEnabled.
			_isActionDisabled.Remove(preventer);

			VehicleInputController vehicleInputController = inputController as VehicleInputController;

			if (vehicleInputController != null)
			{
				RemoveVehicleInputPreventer(vehicleInputController);
			}
			else
			{
				IDrasarioLogger.LogError<RacingTags>("Can't remove preventer in BaseVehicleActionController on an InputController that is not a VehicleInputController");
			}
		}

		/// <summary>
		/// Updates the specified inputController.
		/// </summary>
		/// <param name="inputController">Input controller.</param>
		public virtual void Update(IInputController inputController)
		{
			VehicleInputController vehicleInputController = inputController as VehicleInputController;
			
			if (vehicleInputController != null)
			{
				UpdateVehicleInput(vehicleInputController);
			}
			else
			{
				IDrasarioLogger.LogError<RacingTags>("Can't update BaseVehicleActionController with an InputController that is not a VehicleInputController");
			}
		}

		/// <summary>
		/// Subclass hooks. They are called only with a VehicleInputController that was cast
		/// successfully.
		/// </summary>
		protected abstract void AddVehicleInputPreventer(VehicleInputController vehicleInputController);
		protected abstract void RemoveVehicleInputPreventer(VehicleInputController vehicleInputController);
		protected abstract void UpdateVehicleInput(VehicleInputController vehicleInputController);
	}
}
