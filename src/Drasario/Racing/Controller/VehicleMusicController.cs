using System;
using System.Collections.Generic;
using Drasario.Core.Inputs;
using Drasario.Vehicle;
using Drasario.Common.Inputs;

namespace Drasario.Racing.Controller
{
	/// <summary>
	/// Contains and manages music actions stuff in input coming from other literal controllers.
	/// </summary>
	public class VehicleMusicController : IBaseVehicleActionController
	{
		/// <summary>
		/// List of registered music control handlers.
		/// </summary>
		private List<IMusicControlHandler> _musicControlHandlers = new List<IMusicControlHandler>();

		/// <summary>
		/// Next music key pressed event.
		/// </summary>
		private Action _nextMusicJustPressedEvent;
		public event Action NextMusicJustPressedEvent
		{
			add
			{
				// Removing before adding keeps each listener subscribed at most once.
				_nextMusicJustPressedEvent -= value;
				_nextMusicJustPressedEvent += value;
			}
			remove
			{
				_nextMusicJustPressedEvent -= value;
			}
		}

		/// <summary>
		/// Previous music key pressed event.
		/// </summary>
		private Action _previousMusicJustPressedEvent;
		public event Action PreviousMusicJustPressedEvent
		{
			add
			{
				// Same de-duplication as the next-music event.
				_previousMusicJustPressedEvent -= value;
				_previousMusicJustPressedEvent += value;
			}
			remove
			{
				_previousMusicJustPressedEvent -= value;
			}
		}

		/// <summary>
		/// Handlers and listeners are dropped; the list is null afterwards, so no further add,
		/// remove or update calls may follow.
		/// </summary>
		public override void Delete()
		{
			if (_musicControlHandlers != null)
			{
				_musicControlHandlers.Clear();
				_musicControlHandlers = null;
			}

			_nextMusicJustPressedEvent = null;
			_previousMusicJustPressedEvent = null;

			base.Delete();
		}

		/// <summary>
		/// Fires the next music just pressed event.
		/// </summary>
		public void FireNextMusicJustPressedEvent()
		{
			if (_nextMusicJustPressedEvent != null)
			{
				_nextMusicJustPressedEvent();
			}
		}

		/// <summary>
		/// Fires the previous music just pressed event.
		/// </summary>
		public void FirePreviousMusicJustPressedEvent()
		{
			if (_previousMusicJustPressedEvent != null)
			{
				_previousMusicJustPressedEvent();
			}
		}

		/// <summary>
		/// Tries to add the music actions control handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		public bool TryAddMusicActionsControlHandler(IMusicControlHandler handler)
		{
			// Duplicates are rejected; each handler is enabled and listed at most once.
			if (!_musicControlHandlers.Contains(handler))
			{
				handler.IsMusicActionsHandlerEnabled = true;
				
				_musicControlHandlers.Add(handler);
				
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Tries to remove the music actions control handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		public bool TryRemoveMiscActionsControlHandler(IMusicControlHandler handler)
		{
			// The handler is disabled only if it was registered.
			if (_musicControlHandlers.Remove(handler))
			{
				handler.IsMusicActionsHandlerEnabled = false;
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// While any preventer exists no handler is updated at all. Otherwise handlers are tried in
		/// order until one returns true.
		/// </summary>
		protected override void UpdateVehicleInput(VehicleInputController inputController)
		{
			for (int i = 0; i < _musicControlHandlers.Count; i++)
			{
				if (IsActionEnabled && _musicControlHandlers[i].TryUpdateMusic())
				{
					break;
				}
			}
		}

		/// <summary>
		/// Music has no per-input state on the vehicle controller; blocking is handled through
		/// IsActionEnabled in the update.
		/// </summary>
		protected override void AddVehicleInputPreventer(VehicleInputController vehicleInputController)
		{
		}

		protected override void RemoveVehicleInputPreventer(VehicleInputController vehicleInputController)
		{
		}
	}
}
