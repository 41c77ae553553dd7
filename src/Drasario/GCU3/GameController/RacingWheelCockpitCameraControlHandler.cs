/*
 * Turns the cockpit camera actions listed in the parent module's action settings into a Vector2
 * read through InputValue. The constructor resolves the actions from the PlayerInput once. Each
 * enabled TryUpdate then replaces the value, and Reset zeroes it. Delete only drops the parent, so
 * the action list survives it.
 */
using System.Collections.Generic;
using Drasario.Racing.Controller;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.GameController
{
	/// <summary>
	/// GCU3RacingWheelVehicleControllerModuleに紐づく、コックピットカメラの操作を処理するコントロールハンドラです。.
	/// </summary>
	public sealed class RacingWheelCockpitCameraControlHandler : ICockpitCameraControlHandler
	{
		public bool IsControlHandlerEnabled
		{
			get { return _isEnabled; }
			set
			{
				_isEnabled = value;
			}
		}

		public Vector2 InputValue
		{
			get
			{
				return _inputValue;
			}
		}

		private GCU3RacingWheelVehicleControllerModule	_parentModule;
		private bool									_isEnabled;

		private List<InputAction>	_cockpitActions = new List<InputAction>();
		private Vector2				_inputValue		= Vector2.zero;

		public RacingWheelCockpitCameraControlHandler(PlayerInput playerInput, GCU3RacingWheelVehicleControllerModule parentModule)
		{
			_parentModule = parentModule;

			GCU3VehicleControllerActionSettings actionSettings = parentModule.Settings.Actions as GCU3VehicleControllerActionSettings;
			// For any other settings type the cast gives null, leaving the list empty so that
			// TryUpdate returns false.
			if (actionSettings != null)
			{
				// PlayerInputからアクションを取得しリストに登録.
				foreach (var action in actionSettings.CockpitCamera)
				{
					// Each action is matched by id within this PlayerInput's action set.
					_cockpitActions.Add(playerInput.actions.FindAction(action.action.id));
				}
			}
		}

		/// <summary>
		/// The action list is kept, so TryUpdate still reads a valid list after this; only
		/// GetParentModule changes, returning null from then on.
		/// </summary>
		public void Delete()
		{
			_parentModule = null;
		}

		public void Reset()
		{
			_inputValue = Vector2.zero;
		}

		public Drasario.Game.Actor.Controller.IControllerModule GetParentModule()
		{
			return _parentModule;
		}

		/// <summary>
		/// True means the value was refreshed, even when it is zero. On false, InputValue keeps its
		/// earlier value until Reset.
		/// </summary>
		public bool TryUpdate()
		{
			// 操作判定が無効なときは終了.
			if (!IsControlHandlerEnabled)
			{
				return false;
			}

			// アクションの判定リストが空だったら判定しない.
			if (_cockpitActions.Count == 0)
			{
				return false;
			}

			var inputValue = ControlHandlerHelper.RetrieveVector2Value(_cockpitActions);

			_inputValue = inputValue;
			return true;
		}
	}
}
