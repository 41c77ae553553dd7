using UnityEngine;

using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Game.Actor;

using Drasario.Racing.UI;
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Requires a PartWorkshop on the same object: OnEnable and OnDisable read and subscribe to it
    /// without a null check.
    /// </summary>
    [RequireComponent(typeof(PartWorkshop))]
    public class PimpedPartRemover : MonoBehaviour
    {
        /// <summary>
        /// The pimped type is compared against the type picked in the menu; the removed type names
        /// the actor part that actually gets hidden.
        /// </summary>
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        [SerializeField] private UniqueId _pimpedPartTypeUID = UniqueId.Invalid;
        public UniqueId PimpedPartTypeUID { get { return this._pimpedPartTypeUID; } }
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        [SerializeField] private UniqueId _removedPartTypeUID = UniqueId.Invalid;
        public UniqueId RemovedPartTypeUID { get { return this._removedPartTypeUID; } }

        [HideInInspector]
        [SerializeField] private bool _removeOnUITypeSelection = true;
        public bool RemoveOnUITypeSelection { set { this._removeOnUITypeSelection = value; } get { return this._removeOnUITypeSelection; } }

        [HideInInspector]
        [SerializeField] private bool _removeWhenPimped = true;
        public bool RemoveWhenPimped { set { this._removeWhenPimped = value; } get { return this._removeWhenPimped; } }

        [HideInInspector]
        [SerializeField] private bool _removeWhenCloseUp = true;
        public bool RemoveWhenCloseUp { set { this._removeWhenCloseUp = value; } get { return this._removeWhenCloseUp; } }

        [HideInInspector]
        [SerializeField] private bool _removeWhenDocked = true;
        public bool RemoveWhenDocked { set { this._removeWhenDocked = value; } get { return this._removeWhenDocked; } }

        /// <summary>
        /// Runtime state is not serialized; it is rebuilt from the workshop each time the component
        /// is enabled.
        /// </summary>
        PartWorkshop                _partWorkshop = null;
        VehicleActor                _connectedActor = null;
        IVehicleActorPartsModule    _vehicleActorPartsModule = null;
        VehicleActorPart            _correspondingActorPart = null;
        VehiclePartTypeDescription  _selectedType = null;
        /// <summary>
        /// _currentlyRemoved tracks what has been applied to the part, _shouldBeRemoved what the
        /// rules ask for; Update closes the gap between them.
        /// </summary>
        bool                        _currentlyRemoved = false;
        bool                        _shouldBeRemoved = false;

        public void OnEnable()
        {
            this._partWorkshop = this.gameObject.GetComponent<PartWorkshop>();

            // Connect first so a car already docked before enabling still gets its part looked up
            // once its creation completes.
            if (this._partWorkshop.DockedActor)
                this.ConnectToActor(this._partWorkshop.DockedActor);

            this._partWorkshop.PhaseChanged += this.OnBuildingPhaseChanged;
            this._partWorkshop.SelectionChanged += this.OnBuildingSelectionChanged;
            this._partWorkshop.SelectedTypeChanged += this.OnSelectedTypeChanged;
            // Evaluates the rules once on enable, since no workshop event may fire until the
            // player acts.
            this.RefreshRemoveState();
        }

        public void OnDisable()
        {
            // ConnectToActor ignores anything that is not a VehicleActor, so passing null here
            // leaves the current actor and its creation subscription in place.
            this.ConnectToActor(null);
            this._partWorkshop.PhaseChanged -= this.OnBuildingPhaseChanged;
            this._partWorkshop.SelectionChanged -= this.OnBuildingSelectionChanged;
            this._partWorkshop.SelectedTypeChanged -= this.OnSelectedTypeChanged;
            this._partWorkshop = null;
            this._correspondingActorPart = null;
            this._selectedType = null;
        }

        public void Update()
        {
            // Let's remove or add the part based on requests. This is done in Update to allow immediate feedback from the code
            if (this._shouldBeRemoved != this._currentlyRemoved)
            {
                // Visibility changes only when the request and the applied state differ, so
                // repeated refreshes with the same result cost nothing.
                if (this._shouldBeRemoved)
                    this.RemovePart();
                else
                    this.PutPartBack();
            }
        }

        void RemovePart()
        {
            // We need the actual part to do so
            if (!this._currentlyRemoved && this._correspondingActorPart != null)
            {
                this._correspondingActorPart.SetVisible(false);

                // The flag is set only once a part has been hidden, so Update keeps trying
                // until a part is linked.
                this._currentlyRemoved = true;
            }
        }

        void PutPartBack()
        {
            // We need the actual part to do so
            if (this._currentlyRemoved && this._correspondingActorPart != null)
                this._correspondingActorPart.SetVisible(true);

            this._currentlyRemoved = false;
        }

        /// <summary>
        /// Switches the creation-completed subscription to a new vehicle and drops the old part
        /// link, since a part belongs to one actor.
        /// </summary>
        void ConnectToActor(IActor actor)
        {
            // We're explicitly trying to cast only VehicleActors. This also removes the chance of being disconnected onto null afterwards
            VehicleActor actorToConnectTo = actor as VehicleActor;

            // A null or non-vehicle actor returns early, so the connection can only change to
            // another vehicle and is never cleared.
            if (actorToConnectTo == null)
                return;

            // If this new actor is different from the connected actor, let's switch
            if (actorToConnectTo != this._connectedActor)
            {
                if (this._connectedActor != null)
                    ((IVehicleActor)this._connectedActor).Builder.CreationCompletedEvent -= this.OnActorCreationCompleted;

                // Clears the link before the new car finishes building so a part of the previous
                // car is never shown or hidden.
                this._correspondingActorPart = null;
                this._connectedActor = actorToConnectTo;

                // Connecting to a new actor means we shouldn't have associated a part yet, subscribe to the event we need to try to associate one
                if (this._connectedActor != null)
                    ((IVehicleActor)this._connectedActor).Builder.CreationCompletedEvent += this.OnActorCreationCompleted;
            }
        }

        /// <summary>
        /// Rules are checked in priority order; docked wins, then close-up camera, then menu type
        /// selection. Any match is enough.
        /// </summary>
        void RefreshRemoveState()
        {
            // Starts from false so the part is shown again when none of the rules still apply.
            this._shouldBeRemoved = false;

            // We need to remove if the appropriate option is on and if we't actually connected to a car
            if (this.RemoveWhenDocked && this._partWorkshop.DockedActor != null)
            {
                this._shouldBeRemoved = true;
                return;
            }

            // We need to remove if the appropriate option is on and that we're focusing on the appropriate selection or UI type
            if (this.RemoveWhenCloseUp && this._partWorkshop.Selected && this._partWorkshop.CurrentSelectionData.CameraPolicy == SelectionCameraPolicy.CloseUp)
            {
                this._shouldBeRemoved = true;
                return;
            }

            // We can actually store an UID for each part type, and remove each time we go over the pimped part
            if (this._removeOnUITypeSelection && this._selectedType != null && ((IDescription)this._selectedType).UniqueId == this._pimpedPartTypeUID)
                this._shouldBeRemoved = true;
        }

        /// <summary>
        /// Only the transitions between Idle and Functionning change the connection; the removal
        /// state is refreshed on every phase change.
        /// </summary>
        void OnBuildingPhaseChanged(BuildingPhase newPhase, BuildingPhase oldPhase)
        {
            // We're coming back from a visit, let's deconnect from the actor to prevent hooking up on another actor we're not supposed to and reset the Remove state
            if (newPhase == BuildingPhase.Idle && oldPhase == BuildingPhase.Functionning)
                this.ConnectToActor(null);
            // We're understanding that we're visiting a building
            else if (newPhase == BuildingPhase.Functionning && oldPhase == BuildingPhase.Idle)
                this.ConnectToActor(this._partWorkshop.DockedActor);

            this.RefreshRemoveState();
        }

        /// <summary>
        /// Runs once the vehicle has been built, since its parts module is only filled in after
        /// creation.
        /// </summary>
        void OnActorCreationCompleted(IActor sender)
        {
            // We only need to try to connect the part once
            ((IVehicleActor)this._connectedActor).CreationCompleted -= this.OnActorCreationCompleted;

            // Let's find the reference to the part we need, by looking for a vehicule part with the appropriate Uniqueid
            VehiclePartTypeDescription removedPartTypeDescription = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<VehiclePartTypeCatalog>().Data.GetDescription(this._removedPartTypeUID);

            // A vehicle without a parts module leaves no part linked, so later remove or restore
            // requests only update the flag.
            if (!((IActor)this._connectedActor).TryGetFirstModule<IVehicleActorPartsModule>(out IVehicleActorPartsModule partModule))
                return;
            
            // We're associating the part we've found to remove with the studio part we're using for selection, this will make the Remove work later on
            if (removedPartTypeDescription != null && partModule.PartsByType.ContainsKey(removedPartTypeDescription))
            {
                // The part stays null when the catalog has no description for the UID or the
                // vehicle lacks that part type.
                this._correspondingActorPart = partModule.PartsByType[removedPartTypeDescription];
            }
        }

        void OnBuildingSelectionChanged(IBuilding building, SelectedSequenceData data)
        {
            this.RefreshRemoveState();
        }

        void OnSelectedTypeChanged(VehiclePartTypeDescription selectedType)
        {
            this._selectedType = selectedType;
            this.RefreshRemoveState();
        }
    }
}
