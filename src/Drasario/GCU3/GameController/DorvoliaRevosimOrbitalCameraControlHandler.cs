/*
 * Turns the orbital camera actions listed in the parent module's action settings into a Vector2
 * that callers read through InputValue. The constructor looks the actions up in the PlayerInput
 * once. While the handler is enabled, each TryUpdate replaces the stored value; Reset sets it back
 * to zero, and Delete drops the list and the parent.
 */
using System.Collections.Generic;
using Drasario.Racing.Controller;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.GameController
{
	/// <summary>
	/// GCU3DorvoliaRevosimVehicleControllerModuleに紐づく、視点方向変更の操作を処理するコントロールハンドラです。.
	/// </summary>
	public sealed class DorvoliaRevosimOrbitalCameraControlHandler : IOrbitalCameraControlHandler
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

		private GCU3DorvoliaRevosimVehicleControllerModule	_parentModule;
		private bool									_isEnabled;

		private List<InputAction>	_orbitalActions = new List<InputAction>();
		private Vector2				_inputValue		= Vector2.zero;

		public DorvoliaRevosimOrbitalCameraControlHandler(PlayerInput playerInput, GCU3DorvoliaRevosimVehicleControllerModule parentModule)
		{
			_parentModule = parentModule;

			// PlayerInputからアクションを取得しリストに登録.
			GCU3VehicleControllerActionSettings actionSettings = parentModule.Settings.Actions as GCU3VehicleControllerActionSettings;
			// The as cast gives null for settings of any other type, so the list stays empty and
			// TryUpdate always returns false.
			if (actionSettings != null)
			{
				foreach (var action in actionSettings.OrbitalCamera)
				{
					// Each action is matched by its id, not by its name.
					_orbitalActions.Add(playerInput.actions.FindAction(action.action.id));
				}
			}
		}

		public void Delete()
		{
			if (_orbitalActions != null)
			{
				_orbitalActions.Clear();
				// TryUpdate reads the list's Count, so once the list is nulled here TryUpdate must
				// not run again.
				_orbitalActions = null;
			}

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
		/// True means the value was refreshed, not that any input was present. On false, InputValue
		/// keeps its previous value until Reset, so a disabled handler still reports its last
		/// reading.
		/// </summary>
		public bool TryUpdate()
		{
			// 操作判定が無効なときは終了.
			if (!IsControlHandlerEnabled)
			{
				return false;
			}

			// アクションの判定リストが空だったら判定しない.
			if (_orbitalActions.Count == 0)
			{
				return false;
			}

			var inputValue = ControlHandlerHelper.RetrieveVector2Value(_orbitalActions);

			_inputValue = inputValue;
			return true;
		}
	}
}
