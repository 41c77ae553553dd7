/*
 * Menu shown while a vehicle is dragged in the performance shop. It shows help bar entries that
 * depend on the drag sequence's hover state. Submit becomes a drop request, cancel pops the
 * current sequence, and storing removes the vehicle and saves. Initialize subscribes RefreshUI to
 * the sequence's HoverStateChanged event, and OnDestroy unsubscribes it. Hiding or destroying the
 * menu stops all its coroutines.
 */
namespace Drasario.GCU3.Game.PerformanceShop
{
	using Drasario.GCU3.Save;
	using Drasario.GCU3.Game.Save;
	using Drasario.Core.UI;
	using System.Collections.Generic;

	using Drasario.Common;

	public sealed class CarDragMenu : Drasario.GCU3.UI.IRefreshableEdgeBarsMenu<CarDragMenuContext>
	{
		[UnityEngine.SerializeField, Drasario.Core.UniqueIdLinker (typeof (Drasario.GCU3.UI.HelpBarElement))]
		private Drasario.Core.UniqueId _dropVehicleTopbarItemUID = Drasario.Core.UniqueId.Invalid;

		[UnityEngine.SerializeField, Drasario.Core.UniqueIdLinker (typeof (Drasario.GCU3.UI.HelpBarElement))]
		private Drasario.Core.UniqueId _storeVehicleTopBarItemUID = Drasario.Core.UniqueId.Invalid;

		[UnityEngine.SerializeField, Drasario.Core.UniqueIdLinker (typeof (Drasario.GCU3.UI.HelpBarElement))]
		private Drasario.Core.UniqueId _swapVehicleTopBarItemUID = Drasario.Core.UniqueId.Invalid;

		[UnityEngine.SerializeField]
		private Drasario.GCU3.UI.PerformanceShop.QuickNavePanel _quickNavPanel;

		private CarDragSequence _carDragSequence;

		private CoroutineEx _updateDragRoutine;

		private Vector3MeanBuffer _freeroamCarDragBuffer = new (3);

		private bool _carTraveling = false;

		private CoroutineEx _moveCarPosToAnotherCoroutine;

		private Drasario.Racing.Actor.VehicleActor.VehicleActor _vehicleActor;

		protected override void OnDestroy ()
		{
			if (_carDragSequence != null)
			{
				_carDragSequence.HoverStateChanged -= RefreshUI;

				_carDragSequence = null;
			}

			base.StopAllCoroutines();
			_updateDragRoutine = null;

			_freeroamCarDragBuffer = null;

			base.OnDestroy ();
		}

		/// <summary>
		/// A null sequence logs an error and returns before subscribing or storing the actor, so
		/// the help bar is not refreshed. Otherwise the help bar is refreshed once immediately.
		/// </summary>
		public void Initialize (Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor, CarDragSequence carDragSequence)
		{
			Drasario.Core.Game.IGameMode currentMode = Drasario.Core.Game.GameModeManager.Instance.CurrentGameMode;

			_carDragSequence = carDragSequence;

			if (_carDragSequence == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Sequence>(GetType().Name, "Current Sequence is not CarDragSequence");
				return;
			}

			_carDragSequence.HoverStateChanged += RefreshUI;

			_vehicleActor = vehicleActor;

			RefreshUI (CarDragHoverState.Nothing);
		}

		public override void Hide ()
		{
			base.Hide ();

			base.StopAllCoroutines();
		}

		/// <summary>
		/// The store entry is always listed. Hovering an empty dock adds drop, and hovering an
		/// occupied dock adds swap. Any other state gives store alone.
		/// </summary>
		public override IReadOnlyList<Drasario.Core.UniqueId> GetHelpBarElementUniqueIds ()
		{
			List<Drasario.Core.UniqueId> helpBarIds = new List<Drasario.Core.UniqueId> () { _storeVehicleTopBarItemUID};

			if (_carDragSequence.CurrentHoverState == CarDragHoverState.Dock_Empty) 
			{
				helpBarIds.Add (_dropVehicleTopbarItemUID);
			}
			else if (_carDragSequence.CurrentHoverState == CarDragHoverState.Dock_Occupied)
			{
				helpBarIds.Add (_swapVehicleTopBarItemUID);
			}

			return helpBarIds;
		}

		/// <summary>
		/// The hover state argument is ignored. The parameter exists so the method matches the
		/// HoverStateChanged event.
		/// </summary>
		public void RefreshUI (CarDragHoverState carDragHoverState)
		{
			RequestHelpBarRefresh();
		}

		/// <summary>
		/// Only sets the sequence's GamepadDragEndDropEnd flag, so the drop itself is left to the
		/// sequence.
		/// </summary>
		public void FinishDrag ()
		{
			_carDragSequence.GamepadDragEndDropEnd = true;
		}

		public void CancelDrag()
		{
			PerformanceShopGameMode.Current.Sequencer.PopSequence();
		}

		/// <summary>
		/// The starting dock is cleared and the vehicle is marked as stored before CancelDrag pops
		/// the sequence, so both are already set when the sequence ends. The two saves then run one
		/// after the other, editable first, then static.
		/// </summary>
		public async void PlaceVehicleInInventory ()
		{
			_carDragSequence.StartingDock.DockedActor = null;
			_carDragSequence.VehiclePlacedInInventory = true;
			Destroy(_vehicleActor.gameObject);

			this.CancelDrag ();

			await ((Drasario.Game.Save.IRuntimeSaveModule)TrueSingleton<GCU3.Save.GCU3SaveStrategy>.Instance.GetModule<GCU3.Game.Save.GCU3EditablePerformanceShopSaveModule> ()).TrySave();
			await ((Drasario.Game.Save.IRuntimeSaveModule)TrueSingleton<GCU3.Save.GCU3SaveStrategy>.Instance.GetModule<GCU3.Game.Save.GCU3StaticPerformanceShopSaveModule> ()).TrySave();
		}
	}

}
