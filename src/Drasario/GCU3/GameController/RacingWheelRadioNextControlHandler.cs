/*
 * Reports whether a next-radio request came from the RadioNext actions in the parent module's
 * action settings. The actions are resolved once from the PlayerInput in the constructor. While
 * the handler is enabled, each TryUpdate overwrites IsNextRadioRequested with one result for the
 * whole list; Reset clears the flag, and Delete releases the list and the parent.
 */
using System.Collections.Generic;
using Drasario.Racing.Controller;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.GameController
{
	/// <summary>
	/// GCU3RacingWheelVehicleControllerModuleに紐づく、次ラジオの操作を処理するコントロールハンドラです。.
	/// </summary>
	public sealed class RacingWheelRadioNextControlHandler : IRadioNextControlHandler
	{
		public bool IsControlHandlerEnabled
		{
			get { return _isEnabled; }
			set
			{
				_isEnabled = value;
			}
		}

		public bool IsNextRadioRequested
		{
			get
			{
				return _isNextRadioRequested;
			}
		}

		private GCU3RacingWheelVehicleControllerModule	_parentModule;
		private bool									_isEnabled;

		private List<InputAction>	_nextActions = new List<InputAction>();
		private bool				_isNextRadioRequested;

		public RacingWheelRadioNextControlHandler(PlayerInput playerInput, GCU3RacingWheelVehicleControllerModule parentModule)
		{
			_parentModule = parentModule;

			// PlayerInputからアクションを取得しリストに登録.
			GCU3VehicleControllerActionSettings actionSettings = parentModule.Settings.Actions as GCU3VehicleControllerActionSettings;
			// If the cast fails, the list stays empty and every TryUpdate returns false without
			// changing the flag.
			if (actionSettings != null)
			{
				foreach (var action in actionSettings.RadioNext)
				{
					_nextActions.Add(playerInput.actions.FindAction(action.action.id));
				}
			}
		}

		public void Delete()
		{
			if (_nextActions != null)
			{
				_nextActions.Clear();
				// Nulling the list makes any later TryUpdate fail on Count, so Delete ends the
				// handler.
				_nextActions = null;
			}
			_parentModule = null;
		}

		public void Reset()
		{
			_isNextRadioRequested = false;
		}

		public Drasario.Game.Actor.Controller.IControllerModule GetParentModule()
		{
			return _parentModule;
		}

		/// <summary>
		/// The flag is overwritten, never accumulated. While the handler is disabled the flag keeps
		/// its last value, so a true can remain until Reset clears it.
		/// </summary>
		public bool TryUpdate()
		{
			// 操作判定が無効なときは終了.
			if (!IsControlHandlerEnabled)
			{
				return false;
			}

			// アクションの判定リストが空だったら判定しない.
			if (_nextActions.Count == 0)
			{
				return false;
			}

			var wasPerformed = ControlHandlerHelper.RetrieveWasPerformedThisFrame(_nextActions);

			_isNextRadioRequested = wasPerformed;
			return true;
		}
	}
}
