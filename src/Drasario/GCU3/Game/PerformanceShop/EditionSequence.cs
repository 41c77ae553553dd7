using Drasario.Common;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// Meta Sequence pushed when the player enters edition mode in the shop.
	/// Listens for clicks on building or vehicles, launching dedicated subsequences followed by it.
	/// Pops itself when requested.
	/// </summary>
	public sealed class EditionSequence : IPerformanceShopSequence
    {
        #region Lifecycle
        /// <summary>
        /// Inits the sequence.
        /// </summary>
		public void InitBeforeStart()
        {
        }

        /// <summary>
		/// Called when the sequence is entered into the stack, starts listening for taps.
		/// </summary>
		public override void StartSequence()
        {
            base.StartSequence();

            // Removed in StopSequence so taps stop reaching this sequence once it is popped.
            Shop.TapOnObjects += OnObjectsTap;
        }

        /// <summary>
        /// Called when the sequence is poped, stops listening for taps.
        /// </summary>
        public override void StopSequence()
        {
            Shop.TapOnObjects -= OnObjectsTap;

            base.StopSequence();
        }
        #endregion
        
        #region _sequence
        public void RequestPopSequence()
        {
            SelfPopSequence();
        }
        #endregion

        #region Event Systems
        /// <summary>
		/// When a tap is emmited sorts out and selects between having tapped a vehicle or a building.
        /// </summary>
		private bool OnObjectsTap(List<GameObject> tappedObjects)
        {
            IBuilding hoveredBuilding = null;

            // Every tapped object is scanned: a vehicle is handled at once and wins over any
            // building, and when there are several buildings the last one found is used.
            foreach(GameObject tappedObject in tappedObjects)
            {
                if(tappedObject.TryGetComponent(out VehicleActor vehicleActor))
				{
                    HandleVehicleEdition(vehicleActor);

                    // Stops the tap here, handling cars first
                    return true;
                }
                
                if(tappedObject.TryGetComponent(out IBuilding building))
				{
                    hoveredBuilding = building;
				}
			}

            if(hoveredBuilding != null)
            {
                HandleBuildingEdition(hoveredBuilding);
            }
            
            return false;
        }

        /// <summary>
		/// Handles the event of a click on a vehicle
        /// </summary>
		private void HandleVehicleEdition(VehicleActor vehicleActor)
		{
            if(!vehicleActor.TryGetFirstModule(out BuildingCarDockActorModule dockActorModule))
			{
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Sequence>(GetType().Name, "Coulnd't retrieve BuildingCarDockActorModule on actor " + vehicleActor.name);
                return;
			}

			// We don't want to open the dock sequence if locked/active
			if(dockActorModule.CurrentDock.CanVehicleBeGrabbed())
			{
                CarDragSequence carDragSequence = Shop.GetSequence<CarDragSequence>();
                // Passing false for isDragging makes the car follow the cursor until a tap drops
                // it.
                carDragSequence.InitBeforeStart(vehicleActor, CarDragControlStyle.Touch, Vector2.zero, false);
                SelfPushSequence(carDragSequence);
            }
        }

        /// <summary>
		/// Handles the event of a click on a building
        /// </summary>
		private void HandleBuildingEdition(IBuilding building)
        {
            // Buildings that cannot move are ignored, so no placement sequence is pushed.
            if(!building.CanBeMoved())
            {
                return;
            }

            BuildingCategory buildingCategory = building.ProfileBlueprint.Category;

            BuildingPlacementSequence subsequence = Shop.GetSequence<BuildingPlacementSequence>();
            subsequence.InitBeforeStart(building);
            SelfPushSequence(subsequence);
        }
		#endregion
    }
}
