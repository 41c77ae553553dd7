using System;
using System.Collections.Generic;
using Drasario.Common.Inputs;
using Drasario.Core.Inputs;
using Drasario.Vehicle;
namespace Drasario.Racing.Controller
{
	/// <summary>
	/// Contains and manages camera actions stuff in input coming from other literal controllers.
	/// </summary>
	public class VehicleCameraController : IBaseVehicleActionController
	{
		/// <summary>
		/// List of registered camera control handlers.
		/// </summary>
		private List<ICameraControlHandler> _cameraControlHandlers = new List<ICameraControlHandler>();

		/// <summary>
		/// Camera changed event.
		/// </summary>
		private Action _changeCameraAction;

		/// <summary>
		/// Rear view start event.
		/// </summary>
		private Action _rearViewStartCamAction;

		/// <summary>
		/// Rear view end event.
		/// </summary>
		private Action _rearViewEndCamAction;

		/// <summary>
		/// Forwarded to every handler's UpdateCamerasEvent, like the other three actions.
		/// </summary>
		private Action _updateCamerasAction;

		/// <summary>
		/// Camera control handlers.
		/// </summary>
		protected List<ICameraControlHandler> CameraControlHandlers
		{
			get
			{
				return _cameraControlHandlers;
			}
		}

		/// <summary>
		/// Handler subscriptions are not undone here, only the stored delegates are dropped.
		/// CleanupEventListeners is the method that unsubscribes.
		/// </summary>
		public override void Delete()
		{
			if (_cameraControlHandlers != null)
			{
				_cameraControlHandlers.Clear();
				_cameraControlHandlers = null;
			}

			_changeCameraAction = null;
			_rearViewStartCamAction = null;
			_rearViewEndCamAction = null;
			_updateCamerasAction = null;

			base.Delete();
		}

		/// <summary>
		/// Setups the event listeners.
		/// </summary>
		/// <param name="changeCameraAction">Change camera action.</param>
		/// <param name="rearViewStartCamAction">Rear view start cam action.</param>
		/// <param name="rearViewEndCamAction">Rear view end cam action.</param>
		public void SetupEventListeners(Action changeCameraAction, Action rearViewStartCamAction, Action rearViewEndCamAction, Action updateCamerasAction)
		{
			// The new delegates are subscribed to handlers already registered. Calling this twice
			// without CleanupEventListeners subscribes the handlers twice.
			_changeCameraAction = changeCameraAction;
			_rearViewStartCamAction = rearViewStartCamAction;
			_rearViewEndCamAction = rearViewEndCamAction;
			_updateCamerasAction = updateCamerasAction;

			AddHandlersListeners();
		}

		/// <summary>
		/// Cleanups the event listeners.
		/// </summary>
		public void CleanupEventListeners()
		{
			// Unsubscribing must happen before the fields are nulled, because -= needs the same
			// delegate instances that were added.
			RemoveHandlersListeners();

			_changeCameraAction = null;
			_rearViewStartCamAction = null;
			_rearViewEndCamAction = null;
			_updateCamerasAction = null;
		}

		/// <summary>
		/// Tries to add the camera actions control handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		public bool TryAddCameraActionsControlHandler(ICameraControlHandler handler)
		{
			// Handlers added later pick up whatever delegates are currently stored. Handlers added
			// before SetupEventListeners get subscribed there instead.
			if (!_cameraControlHandlers.Contains(handler))
			{
				handler.IsCameraActionsHandlerEnabled = true;

				handler.CameraChangedEvent += _changeCameraAction;
				handler.RearViewStartedEvent += _rearViewStartCamAction;
				handler.RearViewEndedEvent += _rearViewEndCamAction;
				handler.UpdateCamerasEvent += _updateCamerasAction;
				
				_cameraControlHandlers.Add(handler);
				
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Tries to remove the camera actions control handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		public bool TryRemoveCameraActionsControlHandler(ICameraControlHandler handler)
		{
			// Unsubscribes the currently stored delegates. If they were replaced since the handler
			// was added, its old subscriptions stay.
			if (_cameraControlHandlers.Remove(handler))
			{
				handler.IsCameraActionsHandlerEnabled = false;

				handler.CameraChangedEvent -= _changeCameraAction;
				handler.RearViewStartedEvent -= _rearViewStartCamAction;
				handler.RearViewEndedEvent -= _rearViewEndCamAction;
				handler.UpdateCamerasEvent -= _updateCamerasAction;

				return true;
			}
			
			return false;
		}

		protected override void UpdateVehicleInput(VehicleInputController inputController)
		{
			// While any preventer exists no handler is updated; otherwise the first handler
			// returning true ends the loop.
			for (int i = 0; i < _cameraControlHandlers.Count; i++)
			{
				if (IsActionEnabled && _cameraControlHandlers[i].TryUpdate())
				{
					break;
				}
			}
		}

		/// <summary>
		/// Blocking camera input resets every handler so no held state, such as an active rear
		/// view, survives the block.
		/// </summary>
		protected override void AddVehicleInputPreventer(VehicleInputController inputController)
		{
			foreach (ICameraControlHandler handler in _cameraControlHandlers)
			{
				handler.Reset();
			}
		}

		protected override void RemoveVehicleInputPreventer(VehicleInputController inputController)
		{
		}

		/// <summary>
		/// Adds the handlers listeners.
		/// </summary>
		private void AddHandlersListeners()
		{
			// The list is null after Delete, so this guard lets setup and cleanup be called after
			// deletion.
			if (_cameraControlHandlers == null)
			{
				return;
			}

			foreach (ICameraControlHandler handler in _cameraControlHandlers)
			{
				handler.CameraChangedEvent += _changeCameraAction;
				handler.RearViewStartedEvent += _rearViewStartCamAction;
				handler.RearViewEndedEvent += _rearViewEndCamAction;
				handler.UpdateCamerasEvent += _updateCamerasAction;
			}
		}

		/// <summary>
		/// Removes the handlers listeners.
		/// </summary>
		private void RemoveHandlersListeners()
		{
			if (_cameraControlHandlers == null)
			{
				return;
			}

			foreach (ICameraControlHandler handler in _cameraControlHandlers)
			{
				handler.CameraChangedEvent -= _changeCameraAction;
				handler.RearViewStartedEvent -= _rearViewStartCamAction;
				handler.RearViewEndedEvent -= _rearViewEndCamAction;
				handler.UpdateCamerasEvent -= _updateCamerasAction;
			}
		}
	}
}
