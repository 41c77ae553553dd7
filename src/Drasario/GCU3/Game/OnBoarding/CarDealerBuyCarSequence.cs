/*
 * Waits for the player to buy a car at the dealer and, until then, plays notification dialogues
 * for whichever car is on show. Start finds the acquisition cinematic module and the player save
 * data, subscribes to new-vehicle events, then runs the two steps. Step 0 hooks menu context
 * changes, quick-nav station updates and the cinematic's end; both dialogue paths go through
 * TryPlayNotificationForVehicleModelId, which looks up the serialized per-car list. A purchase
 * stops any playing dialogues, the cinematic end moves to step 1, and step 1 unhooks step 0's
 * handlers and sends the finish event. Delete removes each subscription it finds, so it can run at
 * any point.
 */
namespace Drasario.GCU3.Game.OnBoarding
{
    using System;
    using System.Collections.Generic;
    using Drasario.Common;
    using Drasario.Core;
    using Drasario.Core.Game;
    using Drasario.Core.UI;
    using Drasario.Game.OnBoarding;
    using Drasario.GCU3.Game.CarDealer;
    using Drasario.GCU3.Game.Save;
    using Drasario.GCU3.GameModes.CarDealer;
    using Drasario.GCU3.GameModes.Modules;
    using Drasario.GCU3.Save;
    using Drasario.GCU3.UI;
    using Drasario.GCU3.UI.CarDealer;
    using Drasario.Racing.Catalogs;
    using Drasario.Racing.Vehicle.Save;
    using Drasario.Serialization;

    /// <summary>
    /// Plays per-car notification dialogues while the player browses the dealer, and advances once
    /// the purchase cinematic ends.
    /// </summary>
    public class CarDealerBuyCarRuntimeSequence : IGenericRuntimeSequence<CarDealerBuyCarSequence>
    {
        /// <summary>
        /// Assigned in step 0 and cleared in Delete; both dialogue paths and the purchase handler
        /// play or stop dialogues through it.
        /// </summary>
        private NotificationDialogueMenuPlayer _menuPlayer;
        /// <summary>
        /// Found in Start from the current game mode; its CinematicFinished event is what moves the
        /// sequence from step 0 to step 1.
        /// </summary>
        private VehicleAquirementCinematicModule _vehicleAquirementCinematicModule;
        /// <summary>
        /// Kept so Delete and the purchase handler unsubscribe from the same instance Start
        /// subscribed to.
        /// </summary>
        private GCU3PlayerSaveData _playerSaveData;
        /// <summary>
        /// Stays null when the game mode has no such module, which is why every unsubscribe checks
        /// it first.
        /// </summary>
        private CarDealerQuickNavModule _quickNavModule;

        public CarDealerBuyCarRuntimeSequence(CarDealerBuyCarSequence carDealerBuyCarSequence) : base(carDealerBuyCarSequence)
        {
        }

        /// <summary>
        /// Callback for when the current menu is changed in the game.
        /// It'll check if the current context is CarDealerStation, which means that we switched to the showroom
        ///  If that's the case, it'll check if we have to play a dialog for the current car.
        /// </summary>
        private void OnMenuContextChange(MenuContext menuContext)
        {
            // Any other context type is ignored, so leaving the showroom plays nothing.
            if(menuContext is CarDealerStationMenuContext carDealerStationMenuContext)
            {
                // Throws if a station context's handler is not a CarDealerStationMenu. An empty
                // station or a station with no actor plays nothing.
                VehicleModel vehicleModel = (carDealerStationMenuContext.Handler as CarDealerStationMenu).CurrentStation?.CurrentActor?.VehicleModel;
                if(vehicleModel != null)
                {
                    TryPlayNotificationForVehicleModelId(vehicleModel.UniqueId);
                }
            }
        }

        /// <summary>
        /// Only subscribed during step 0, so this always advances to Sequence1_EndSequence, which
        /// removes this handler.
        /// </summary>
        private void OnPurshaseCinematicFinished()
        {
            PlayNextAction();
        }

        /// <summary>
        /// When vehicleBought is false the handler stays subscribed, so a later real purchase is
        /// still handled.
        /// </summary>
        private void OnVehicleBought(VehicleSaveData data, bool vehicleBought)
        {
            // If the vehicle is not bought for some reason, we simply drop the onboarding.
            // (e.g. The player is cheating)
            if(!vehicleBought)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.OnBoarding>(GetType().Name, "Please respect my onboarding and stop giving yourself cars");
                return;
            }

            // Unhooked after the first real purchase, so later acquisitions do not stop dialogues
            // again.
            _playerSaveData.NewVehicleAcquired -= OnVehicleBought;
            // Dialogues are stopped on purchase so they do not overlap the acquisition cinematic.
            _menuPlayer.StopDialogues();
        }

        /// <summary>
        /// Same lookup as the context path, but starting from the station the quick-nav module
        /// reports.
        /// </summary>
        private void OnQuickNavToStation(CarDealerStation newStation)
        {
            if(newStation.CurrentActor == null)
            {
                return;
            }

            UniqueId vehicleModelUniqueId = newStation.CurrentActor.VehicleModel.UniqueId;
            TryPlayNotificationForVehicleModelId(in vehicleModelUniqueId);
        }

        public override void Start()
        {
            base.Start();

            // With no such module the sequence finishes at once without subscribing to anything,
            // so Delete then only passes its null checks.
            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _vehicleAquirementCinematicModule) == false)
            {
                IDrasarioLogger.LogError<Drasario.GCU3.GCU3Tags.UI>("No CarDealerMenuContainerModule : can't wait purshase");
                SendFinishEvent();
                return;
            }

            _playerSaveData = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
            if(_playerSaveData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.OnBoarding>(GetType().Name, "Couldn't retrieve PlayerSaveData, please investigate as this is highly dangerous");
                // Returns without finishing, so the sequence never starts and never sends its
                // finish event.
                return;
            }
            // Hooked here rather than in step 0, so it is already active when the sequence starts
            // running.
            _playerSaveData.NewVehicleAcquired += OnVehicleBought;

            StartSequence();
        }

        /// <summary>
        /// Delete may run before, during or after step 0, so each unsubscribe is guarded by a null
        /// or instance check.
        /// </summary>
        public override void Delete()
        {
            _menuPlayer = null;
            if(_playerSaveData != null)
            {
                _playerSaveData.NewVehicleAcquired -= OnVehicleBought;
                _playerSaveData = null;
            }

            // The context manager may already be gone when Delete runs, so its Instance is read
            // only when one exists.
            if(MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextChange -= OnMenuContextChange;
            }

            if(_vehicleAquirementCinematicModule != null)
            {
                _vehicleAquirementCinematicModule.CinematicFinished -= OnPurshaseCinematicFinished;
                _vehicleAquirementCinematicModule = null;
            }

            if(_quickNavModule != null)
            {
                _quickNavModule.CarDealerStationUpdated -= OnQuickNavToStation;
                _quickNavModule = null;
            }

            base.Delete();
        }

        protected override List<Action> ConstructSequence()
        {
            List<Action> sequenceActions = new List<Action>();

            // The order matters: PlayNextAction in the cinematic handler moves from index 0 to
            // index 1.
            sequenceActions.Add(Sequence0_WaitPurshaseAndHandleNotifs);
            sequenceActions.Add(Sequence1_EndSequence);

            return sequenceActions;
        }

        private void Sequence0_WaitPurshaseAndHandleNotifs()
        {
            _menuPlayer = BaseSceneSingleton<CommonMenusManager, SingletonNotAutoCreatable>.Instance.NotificationDialogueMenuPlayer;
            MenuContextManager.Instance.ContextChange += OnMenuContextChange;

            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _quickNavModule))
            {
                _quickNavModule.CarDealerStationUpdated += OnQuickNavToStation;
            }
            else
            {
                // Quick navigation then plays no notifications.
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>(GetType().Name, "Couldn't retrieve PerformanceShopQuickNavModule");
            }

            // Hooked last, once both dialogue sources are in place.
            _vehicleAquirementCinematicModule.CinematicFinished += OnPurshaseCinematicFinished;
        }

        private void Sequence1_EndSequence()
        {
            // Mirrors step 0's subscriptions, so no dialogue is triggered after the purchase flow
            // ends.
            MenuContextManager.Instance.ContextChange -= OnMenuContextChange;
            _vehicleAquirementCinematicModule.CinematicFinished -= OnPurshaseCinematicFinished;
            if(_quickNavModule != null)
            {
                _quickNavModule.CarDealerStationUpdated -= OnQuickNavToStation;
            }

            SendFinishEvent();
        }

        private void TryPlayNotificationForVehicleModelId(in UniqueId vehicleModelUniqueId)
        {
            // Only cars that have an entry in the list play a dialogue; other cars stay silent.
            if (TryGetNotificationDialogueRuntimeInfosFromVehicleId(vehicleModelUniqueId, out NotificationDialogueRuntimeInfos infos))
            {
                // Wrapped in a one-element array because PlayDialogues takes an array.
                _menuPlayer.PlayDialogues(new NotificationDialogueRuntimeInfos[] { infos });
            }
        }

        /// <summary>
        /// Returns false with null infos when no entry matches. Example: list [A, B] and id B gives
        /// no match at i = 0, a match at i = 1, and infos built from B's dialogue data.
        /// </summary>
        public bool TryGetNotificationDialogueRuntimeInfosFromVehicleId(UniqueId vehicleModelUniqueId, out NotificationDialogueRuntimeInfos infos)
        {
            IReadOnlyList<NotificationForCarData> notificationForCarDatalist = Sequence.NotificationForCarDatalist;
            int count = notificationForCarDatalist.Count;
            // The first entry that matches wins, so a duplicate vehicle id after it is ignored.
            for (int i = 0; i < count; i++)
            {
                NotificationForCarData notificationForCarData = notificationForCarDatalist[i];
                if (notificationForCarData.VehicleModelUniqueId == vehicleModelUniqueId)
                {
                    // Runtime parameters are built fresh on each lookup, not cached.
                    infos = notificationForCarData.DialogueInfos.ComputeRuntimeParameters();
                    return true;
                }
            }

            infos = null;
            return false;
        }

    }

    [MenuPath("CarDealer/CarDealer Buy")]
    public class CarDealerBuyCarSequence : ISequence
    {
        /// <summary>
        /// Per-sequence list of car-to-dialogue entries, exposed only as a read-only list.
        /// </summary>
        [DtdSerializeField]
        private List<NotificationForCarData> _notificationForCarDatalist = new List<NotificationForCarData>();
        public IReadOnlyList<NotificationForCarData> NotificationForCarDatalist
        {
            get { return _notificationForCarDatalist; }
        }

        public override IRuntimeSequence ConstructRuntime()
        {
            return new CarDealerBuyCarRuntimeSequence(this);
        }
    }

    public class NotificationForCarData
    {
        /// <summary>
        /// Defaults to UniqueId.Invalid, and the linker attribute ties the value to a VehicleModel.
        /// </summary>
        [DtdSerializeField]
        [UniqueIdLinker(typeof(VehicleModel))]
        private UniqueId _vehicleModelUniqueId = UniqueId.Invalid;
        /// <summary>
        /// Initialized here, so a newly built entry never returns null from DialogueInfos.
        /// </summary>
        [DtdSerializeField]
        private NotificationDialogueSerializableInfos _dialogueInfos = new NotificationDialogueSerializableInfos();
        public UniqueId VehicleModelUniqueId
        {
            get { return _vehicleModelUniqueId; }
        }
        public NotificationDialogueSerializableInfos DialogueInfos
        {
            get { return _dialogueInfos;  }
        }
    }
}
