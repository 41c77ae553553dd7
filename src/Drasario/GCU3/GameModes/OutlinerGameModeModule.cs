/*
 * Each late update picks at most one GameObject to outline and a colour for it, then passes any
 * change to OutlineManager. The choice depends on the current sequence (building placement, car
 * drag, free roam or edition), the building and car dealer station reported by the cursor
 * selection modules, and whether an outline-preventing menu context is open. OnGameModeStart
 * subscribes to those sources and reads their current values at once, OnGameModeStop unsubscribes
 * and removes the outline, and Delete must come after Stop because it nulls the state Stop reads.
 * _outlineFocus holds the object and colour last sent, so OutlineManager is only called when one
 * of them changes. Dock, undock and part-swap events on the selected dock remove and re-add its
 * outline while it is the focused object.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game;
using Drasario.Game.Actor;
using Drasario.Game.Camera;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.CarDealer;
using Drasario.GCU3.UI;
using Drasario.Graphics.PostProcessing;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using FMOD.Studio;
using System.Collections.Generic;
using UnityEngine;
using Cursor = UnityEngine.Cursor;

namespace Drasario.GCU3.GameModes
{
	using Drasario.Game.Actor;
	using Drasario.Game.Camera;
	using Drasario.GCU3.Game.PerformanceShop;
	using Drasario.Racing.Actor.VehicleActor;
	using Drasario.Racing.Catalogs;
	using UnityEngine;
	using IDrasarioLogger = Drasario.Common.IDrasarioLogger;
	
	// ====================================================================== //
	public class OutlinerGameModeModule : IGameModeModule
	{
		#region Scriptable members
		#endregion
		#region Fields
		/// <summary>
		/// Transparent black, always paired with a null object to mean nothing is outlined; because
		/// ApplyOutline compares colours too, returning null with this colour on consecutive frames
		/// does nothing.
		/// </summary>
		private static readonly Color NO_COLOR = new Color(0, 0, 0, 0);

		private OutlinerGameModeModuleParameters _parameters;

		/// <summary>
		/// Building from the IBuilding cursor selection module; stays null when nothing is selected
		/// or when furniture is picked during a FreeRoamSequence.
		/// </summary>
		private IBuilding _currentlySelectedBuilding;
		/// <summary>
		/// Set only while the selected station holds an actor, so an empty station is never
		/// outlined.
		/// </summary>
		private CarDealerStation _currentlySelectedCarDealerStation;
		/// <summary>
		/// Latest sequence reported by the sequencer; stays null when the game mode is not a
		/// PerformanceShopGameMode, leaving only station outlines possible.
		/// </summary>
		private ISequence _sequence;

		/// <summary>
		/// Holds this module as its key while an IOutlinePreventerMenuContext is active; while it
		/// is non-empty, nothing is outlined.
		/// </summary>
		private Preventer<object> _outlinePreventer;
		#endregion
		// ====================================================================== //
		public override bool HasLateUpdate { get { return true; } }
		// ====================================================================== //
		private Pair<GameObject, Color> _outlineFocus = new Pair<GameObject, Color>();
		// ====================================================================== //
		//
		// PUBLIC
		//
		// ====================================================================== //

		// ====================================================================== //
		//
		// CONSTRUCTOR
		//
		// ====================================================================== //
		// ====================================================================== //
		public OutlinerGameModeModule( IGameMode gameMode ) : base( gameMode )
		{
			_outlinePreventer = new Preventer<object>();
		}
		// ====================================================================== //
		public override void Delete()
		{
			// Detaches from the selected dock's undock event and from its docked car's part swaps,
			// so neither calls back into this module once its fields are null.
			if (_currentlySelectedBuilding != null)
			{
				BuildingCarDock dock = _currentlySelectedBuilding as BuildingCarDock;

				if (dock is not null)
				{
					dock.ActorUndockedEvent -= OnActorUndocked;
					StopActorPartsMonitoring(dock.DockedActor);
				}
			}

			// Once these are null, OnGameModeStop and LateUpdate would dereference _outlineFocus,
			// so neither may run after Delete.
			_parameters = null;
			_outlineFocus = null;
			_currentlySelectedBuilding = null;
			_sequence = null;
			_outlinePreventer = null;

			base.Delete();
		}
		// ====================================================================== //
		public override void OnGameModeStart()
		{
			// Each Start call except the menu context one also reads the current value right away,
			// so a selection or sequence that already exists is outlined on the first LateUpdate
			// instead of after its next change event.
			base.OnGameModeStart();

			StartBuildingSelectionMonitoring();
			StartCarDealerStationSelectionMonitoring();
			StartSequenceMonitoring();
			StartMenuContextMonitoring();
		}
		// ====================================================================== //
		public override void OnGameModeStop()
		{
			StopBuildingSelectionMonitoring();
			StopCarDealerStationSelectionMonitoring();
			StopSequenceMonitoring();
			StopMenuContextMonitoring();

			// Removes the outline still on the last focused object and clears the reference, so a
			// later ApplyOutline adds a new outline instead of recolouring this one.
			if (_outlineFocus.First != null)
			{
				OutlineManager.Remove(_outlineFocus.First);
				_outlineFocus.First = null;
			}

			base.OnGameModeStop();
		}
		// ====================================================================== //
		public override void LateUpdate( float deltaTime )
		{
			base.LateUpdate(deltaTime);

			Color wantedOutlineColor;
			// Recomputed every frame; ApplyOutline skips frames where neither object nor colour
			// changed.
			GameObject wantedOutlineObject = ComputeBestOutline(out wantedOutlineColor);

			ApplyOutline(wantedOutlineObject, wantedOutlineColor);
		}
		// ====================================================================== //
		private GameObject ComputeBestOutline( out Color color )
		{
			// An active preventing menu context overrides every sequence and selection.
			if(!((IPreventer<object>)_outlinePreventer).IsEmpty())
			{
				color = NO_COLOR;
				return null;
			}

			// Priority order: placement sequence, then car drag sequence, then the two excluded
			// building cases, then a selected building in free roam or edition. The dealer station
			// is checked only when none of these returned.
			if (_sequence != null)
			{
				{
					BuildingPlacementSequence placementSequence = _sequence as BuildingPlacementSequence;

					if (placementSequence is not null)
					{
						// Example: while placing a building that cannot be built, the building
						// being placed gets InvalidColor.
						if (placementSequence.CanConstruct)
						{
							color = placementSequence.ValidColor;
						}
						else
						{
							color = placementSequence.InvalidColor;
						}

						return placementSequence.SelectedBuilding.gameObject;
					}
				}

				{
					CarDragSequence dragSequence = _sequence as CarDragSequence;

					if (dragSequence is not null)
					{
						// With no hovered dock this returns nothing, so during a drag a selected
						// station is not outlined either.
						if (dragSequence.HoveredDock != null)
						{
							CarDragHoverState hoverState = dragSequence.CurrentHoverState;

							// Empty docks, occupied docks and occupied docks that swap to the
							// warehouse count as valid targets; any other hover state gets
							// InvalidColor.
							if (hoverState == CarDragHoverState.Dock_Empty ||
								hoverState == CarDragHoverState.Dock_Occupied ||
								hoverState == CarDragHoverState.Dock_Occupied_SwapWarehouse)
							{
								color = dragSequence.ValidColor;
							}
							else
							{
								color = dragSequence.InvalidColor;
							}

							return dragSequence.HoveredDock.gameObject;
						}
						else
						{
							color = NO_COLOR;
							return null;
						}
					}
				}

				// && binds tighter than ||, so this reads as furniture in free roam, or a car
				// dealer building in edition. Either case also skips the station fallback.
				// OnTargetSelected blocks the furniture case at selection time; this check covers
				// a sequence change that happens afterwards.
				if (_currentlySelectedBuilding is BuildingFurniture && _sequence is FreeRoamSequence ||
					_currentlySelectedBuilding is CarDealerBuilding && _sequence is EditionSequence)
				{
					color = NO_COLOR;
					return null;
				}

				// A selected building under any other sequence type is not outlined and falls
				// through to the station check.
				if (_currentlySelectedBuilding != null)
				{
					if (_sequence is FreeRoamSequence || _sequence is EditionSequence)
					{
						color = Color.white;
						return _currentlySelectedBuilding.gameObject;
					}
				}
			}

			if (_currentlySelectedCarDealerStation != null)
			{
				color = Color.white;
				return _currentlySelectedCarDealerStation.gameObject;
			}

			color = NO_COLOR;
			return null;
		}
		// ====================================================================== //
		private void ApplyOutline( GameObject wantedOutlineObject, Color wantedOutlineColor )
		{
			// Reference comparison, so two nulls count as the same object.
			bool objectsAreTheSame = object.ReferenceEquals(wantedOutlineObject, _outlineFocus.First);
			bool colorAreTheSame = wantedOutlineColor == _outlineFocus.Second;

			// Four outcomes. Same object and colour: nothing. Same object with a new colour:
			// SetColor. A different object: remove the old outline if there is one, then add the
			// new object if it is not null. Example: going from building A in white to null with
			// NO_COLOR removes A and adds nothing.
			if (objectsAreTheSame && colorAreTheSame)
			{
				return;
			}

			// Stored before branching so AddGameObject below uses the new colour.
			_outlineFocus.Second = wantedOutlineColor;

			if (objectsAreTheSame)
			{
				OutlineManager.SetColor(_outlineFocus.First, wantedOutlineColor);
			}
			else
			{
				if (_outlineFocus.First is not null)
				{
					OutlineManager.Remove(_outlineFocus.First);
				}

				_outlineFocus.First = wantedOutlineObject;

				if (_outlineFocus.First != null)
				{
					OutlineManager.AddGameObject(_outlineFocus.First, _outlineFocus.Second);
				}
			}
		}
		// ====================================================================== //
		//
		// PRIVATE
		//
		// ====================================================================== //
		// ====================================================================== //
		private void StartBuildingSelectionMonitoring()
		{
			// The event's type selects the IBuilding overload of OnTargetSelected; calling it
			// straight away syncs with a building that is already selected.
			if (GameMode.TryGetFirstModuleOfType(out CursorSelectionModule<IBuilding> building))
			{
				building.OnTargetSelected += this.OnTargetSelected;
				OnTargetSelected(building.CurrentTargetSelected);
			}
		}
		// ====================================================================== //
		private void StopBuildingSelectionMonitoring()
		{
			if (GameMode.TryGetFirstModuleOfType(out CursorSelectionModule<IBuilding> building))
			{
				building.OnTargetSelected -= this.OnTargetSelected;
			}
		}
		// ====================================================================== //
		private void StartActorPartsMonitoring( Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor )
		{
			// A null actor, or a parts module that is not a VehicleActorPartsModule, leaves
			// nothing subscribed. StopActorPartsMonitoring repeats the same checks so it removes
			// what this added.
			if (vehicleActor == null)
			{
				return;
			}

			VehicleActorPartsModule partsModule = ((IVehicleActor)vehicleActor).PartsModule as VehicleActorPartsModule;

			if (partsModule == null)
			{
				return;
			}

			partsModule.PartsSwitchedEvent += OnActorPartsChanged;
		}
		// ====================================================================== //
		private void StopActorPartsMonitoring( Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor )
		{
			if (vehicleActor == null)
			{
				return;
			}

			VehicleActorPartsModule partsModule = ((IVehicleActor)vehicleActor).PartsModule as VehicleActorPartsModule;

			if (partsModule == null)
			{
				return;
			}

			partsModule.PartsSwitchedEvent -= OnActorPartsChanged;
		}
		// ====================================================================== //
		private void StartCarDealerStationSelectionMonitoring()
		{
			// The CarDealerStation overload of OnTargetSelected handles this event, so station and
			// building selections are tracked separately.
			if (GameMode.TryGetFirstModuleOfType(out CursorSelectionModule<CarDealerStation> dealerStation))
			{
				dealerStation.OnTargetSelected += this.OnTargetSelected;
				OnTargetSelected(dealerStation.CurrentTargetSelected);
			}
		}
		// ====================================================================== //
		private void StopCarDealerStationSelectionMonitoring()
		{
			if (GameMode.TryGetFirstModuleOfType(out CursorSelectionModule<CarDealerStation> dealerStation))
			{
				dealerStation.OnTargetSelected -= this.OnTargetSelected;
			}
		}
		// ====================================================================== //
		private void StartSequenceMonitoring()
		{
			// Only a PerformanceShopGameMode exposes a sequencer here. The initial call passes
			// Pushed only to fit the handler signature, since the handler ignores the event type.
			PerformanceShopGameMode psGameMode = GameMode as PerformanceShopGameMode;

			if (psGameMode != null)
			{
				psGameMode.Sequencer.SequenceChanged += OnSequenceChanged;
				OnSequenceChanged(psGameMode.Sequencer.CurrentSequence, Sequencer.SequenceEventType.Pushed);
			}
		}
		// ====================================================================== //
		private void StopSequenceMonitoring()
		{
			PerformanceShopGameMode psGameMode = GameMode as PerformanceShopGameMode;

			if (psGameMode != null)
			{
				psGameMode.Sequencer.SequenceChanged -= OnSequenceChanged;
			}
		}
		// ====================================================================== //
		private void StartMenuContextMonitoring()
		{
			// The current context is not read here, so the preventer stays empty until the next
			// context change.
			if (MenuContextManager.HasInstance)
			{
				MenuContextManager.Instance.ContextChange += OnContextChanged;
			}
		}
		// ====================================================================== //
		private void StopMenuContextMonitoring()
		{
			if (MenuContextManager.HasInstance)
			{
				MenuContextManager.Instance.ContextChange -= OnContextChanged;
			}
		}
		// ====================================================================== //
		private void OnTargetSelected( IBuilding building )
		{
			// Detaches from the previous dock before switching so it stops triggering outline
			// refreshes; reselecting the same dock detaches and reattaches, which keeps each
			// handler subscribed once.
			if (_currentlySelectedBuilding != null)
			{
				BuildingCarDock dock = _currentlySelectedBuilding as BuildingCarDock;

				if (dock is not null)
				{
					dock.ActorDockedEvent -= OnActorDocked;
					dock.ActorUndockedEvent -= OnActorUndocked;
					StopActorPartsMonitoring(dock.DockedActor);
				}
			}

			// Furniture picked during free roam is treated as no selection; this depends on
			// _sequence at the time of selection.
			if (building != null && building is BuildingFurniture && _sequence is FreeRoamSequence)
			{
				_currentlySelectedBuilding = null;
				return;
			}

			_currentlySelectedBuilding = building;

			if (_currentlySelectedBuilding != null)
			{
				BuildingCarDock dock = _currentlySelectedBuilding as BuildingCarDock;

				if (dock is not null)
				{
					dock.ActorDockedEvent += OnActorDocked;
					dock.ActorUndockedEvent += OnActorUndocked;
					StartActorPartsMonitoring(dock.DockedActor);
				}
			}
		}
		// ====================================================================== //
		private void OnTargetSelected( CarDealerStation station )
		{
			if (station != null && station.CurrentActor != null)
			{
				_currentlySelectedCarDealerStation = station;
			}
			else
			{
				_currentlySelectedCarDealerStation = null;
			}
		}
		// ====================================================================== //
		private void OnSequenceChanged( ISequence sequence, Sequencer.SequenceEventType eventType )
		{
			// Stores whatever the sequencer reports and ignores whether it was pushed or popped.
			_sequence = sequence;
		}
		// ====================================================================== //
		private void OnActorDocked( IActor actor )
		{
			if (_currentlySelectedBuilding == null)
			{
				return;
			}

			// Starts watching the newly docked car so that its part swaps also refresh the
			// outline.
			BuildingCarDock dock = _currentlySelectedBuilding as BuildingCarDock;

			if (dock is not null)
			{
				StartActorPartsMonitoring(dock.DockedActor);
			}

			// Rebuilds the outline by removing the dock and adding it again with the stored
			// colour, but only while the dock is the object currently outlined.
			if (_currentlySelectedBuilding.gameObject == _outlineFocus.First)
			{
				OutlineManager.Remove(_outlineFocus.First);
				OutlineManager.AddGameObject(_outlineFocus.First, _outlineFocus.Second);
			}
		}
		// ====================================================================== //
		private void OnActorUndocked()
		{
			if (_currentlySelectedBuilding != null && _currentlySelectedBuilding.gameObject == _outlineFocus.First)
			{
				OutlineManager.Remove(_outlineFocus.First);
				OutlineManager.AddGameObject(_outlineFocus.First, _outlineFocus.Second);
			}
		}
		// ====================================================================== //
		private void OnActorPartsChanged( List<VehiclePart> partDescriptions, bool applyToSave )
		{
			// Both arguments are ignored; any part switch on the watched car refreshes the outline
			// of the focused dock.
			if (_currentlySelectedBuilding != null && _currentlySelectedBuilding.gameObject == _outlineFocus.First)
			{
				OutlineManager.Remove(_outlineFocus.First);
				OutlineManager.AddGameObject(_outlineFocus.First, _outlineFocus.Second);
			}
		}
		// ====================================================================== //
		private void OnContextChanged(MenuContext menuContext)
		{
			// Removing before adding keeps at most one entry for this module. Example: moving from
			// one preventing context to another leaves one entry, and moving to a normal context
			// leaves none.
			_outlinePreventer.Remove(this);

			if (menuContext is IOutlinePreventerMenuContext)
			{
				_outlinePreventer.Add(this);
			}
		}
	}
}
