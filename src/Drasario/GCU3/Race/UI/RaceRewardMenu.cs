/*
 * Runs the end-of-race reward screen. Initialize stores the initial and multiplied rewards, shows
 * the initial main-currency or resource values, queues the special rewards, prepares the drive
 * rating tiers and the track name, and starts the reward timeline. The timeline then calls the
 * [Preserve] methods to switch to multiplied values, show the tiers and present special rewards.
 * Each player press goes through AskNextReward: a press first skips a playing timeline, then shows
 * one queued special reward, and raises AllRewardsShown once the queue is empty.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game.DriveRating;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.DriveRating;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.Scripting;

namespace Drasario.GCU3.Race.UI
{
    public sealed class RaceRewardMenu : IEdgeBarsMenu<RaceRewardMenuContext>
    {
        /// <summary>
        /// <list type="number">
        /// The different menu's phases is as follow :
        /// <item>All rewards are hidden : at start</item>
        /// <item>All rewards are shown with their Initial values : at start</item>
        /// <item>All rewards are shown with their Final values : when player ask first to show final values</item>
        /// <item>Rewards that gave multipliers are shown with their Multiplied values (1~5 rewards) : when player ask again to show to the next phase</item>
        /// </list>
        /// Currency rewards are a little bit specific, different from item ones due to how they're presented in the UI, other reward work the same than item rewards.
        /// </summary>
        
        // Currency Rewards
        [Header("Currency Rewards")]
        [SerializeField]
        private TextIncrementableValue _rewardCurrency = null;
        [SerializeField]
        private TextIncrementableValue _echoRewardCurrency = null;
        
        // Drive Rating
        [Header("Drive Rating")]
        [SerializeField]
        private DriveRatingTiersUI _rewardDriveRatingTiers = null;
        
        // Resources Rewards
        [Header("Resource Rewards")]
        [SerializeField]
        private RewardPanelResources _rewardPanelResources = null;
        [SerializeField]
        private PlayableDirector _rewardDirector;
        
        // Special Rewards
        [Header("Special Rewards")]
        [SerializeField]
        private GameObject _itemClaimConfirmationGameObject = null;
        [SerializeField]
        private TextMeshProUGUI _specialRewardText = null;
        [SerializeField]
        private PlayableDirector _specialRewardDirector;
        
        // Engineer rewarded
        [Header("Engineer Reward")]
        [SerializeField]
        private LocalizedString _engineerRewardLocalizedString;

        // Track name
        [Header("Track")]
        [SerializeField]
        private TextMeshProUGUI _trackNameText;
        
        [Header("Unity Events")]
        [Space]
        [SerializeField]
        private UnityEvent _onRewardInitializedEvent = null;
        
        [SerializeField]
        private UnityEvent _onSpecialRewardShowEvent = null;

        // Rewarded currencies/resources
        private double _rewardMultiplier = 0.0;
        /// <summary>
        /// Kept from Initialize so that InitWithMultipliedRewards can later rebuild the display
        /// from the same values.
        /// </summary>
        private IReward _initialRewards = null;
        private IReward _multipliedRewards = null;
        
        /// <summary>
        /// The next position in _specialRewards to present; Initialize resets it to 0.
        /// </summary>
        private int _specialRewardIndex = 0;
        /// <summary>
        /// The queue of rewards shown one per press: mandatory ones found in the multiplied rewards
        /// come first, then the separately passed special rewards.
        /// </summary>
        private List<IReward> _specialRewards = null;

        private Action _allRewardsShownEvent = null;
        
        /// <summary>
        /// Removing before adding keeps a handler registered at most once, so subscribing the same
        /// handler twice still invokes it once per raise.
        /// </summary>
        public event Action AllRewardsShown
        {
            add
            {
                _allRewardsShownEvent -= value;
                _allRewardsShownEvent += value;
            }
            remove => _allRewardsShownEvent -= value;
        }
        
        protected override void OnDestroy()
        {
            _multipliedRewards = null;
            _initialRewards = null;
            
            if (_specialRewards != null)
            {
                _specialRewards.Clear();
                _specialRewards = null;
            }
            
            _allRewardsShownEvent = null;
            
            base.OnDestroy();
        }

        /// <param name="rewardMultiplier">Get multiplier to reach final value multiplied rewards</param>
        /// <param name="initialRewards">Base rewards, without multipliers. Doesn't matter instance type</param>
        /// <param name="multipliedRewards">Final rewards, equal or greater than the <paramref name="initialRewards"/>. Doesn't matter instance type</param>
        /// <param name="specialRewards">(can be null) All the special rewards. Doesn't matter instance type</param>
        public void Initialize(double rewardMultiplier, IReward initialRewards, IReward multipliedRewards, IReward specialRewards)
        {
            _rewardMultiplier = rewardMultiplier;
            _initialRewards = initialRewards;
            _multipliedRewards = multipliedRewards;
            // Each call builds a new queue, so a second Initialize does not keep earlier special
            // rewards.
            _specialRewards = new List<IReward>();
            _specialRewardIndex = 0;

            var currencyTypeDataMapper = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>
                .Instance
                .GetScriptableObject<CurrencyTypeDataMapper>();
            InitReward(initialRewards, multipliedRewards, rewardMultiplier, currencyTypeDataMapper);

            // Mandatory special rewards come from the multiplied rewards and are queued first.
            FillMandatorySpecialRewards(multipliedRewards);
            
            if (specialRewards != null)
            {
                // A list is flattened recursively; any other single reward is queued as it is,
                // whatever its type.
                if (specialRewards is ListReward listReward)
                {
                    FillSpecialRewards(listReward);
                }
                else
                {
                    _specialRewards.Add(specialRewards);
                }
            }

            var riggedRacer = GCU3RaceModeHelpers.TryRetrieveHero();
            var vehicleActor = riggedRacer.VehicleActor;
            
            // Get [DriveRatingGameModeModule]
            var gameMode = BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>
                .Instance
                .CurrentGameMode;
            gameMode.TryGetFirstModuleOfType(out DriveRatingGameModeModule driveRatingGameModeModule);

            // Get [DriveRatingActorModule]
            // ReSharper disable once UnusedVariable
            riggedRacer.VehicleActor.TryGetFirstModule(out DriveRatingActorModule driveRatingActorModule);

            // The tiers start hidden; the timeline shows them later through ShowDriveRatingTiers.
            _rewardDriveRatingTiers.Hide(false, false);
            
            // The tier display starts from the game mode's starting points.
            _rewardDriveRatingTiers.Initialize(vehicleActor, TriggerScoringType.Default, driveRatingGameModeModule.StartingPoints);

            GCU3RaceModeHelpers.TryGetGCU3RaceModeData(out var raceModeData);
            // Without race mode data the method returns here, so the track name stays unset, the
            // timeline never starts and the initialized event is not raised.
            if (raceModeData == null)
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes>("This is not a [GCU3RaceModeData] !");
                return;
            }

            var currentRace = raceModeData.Race as GCU3.Racing.GCU3Race;
            _trackNameText.text = currentRace.RaceName ?? string.Empty;

            // Start the celebration !
            _rewardDirector.Play();
            
            _onRewardInitializedEvent.Invoke();
        }

        public void AskNextReward()
        {
            // A press while the timeline plays only jumps it to its end; the next press moves on
            // to the rewards.
            if (_rewardDirector.state == PlayState.Playing)
            {
                // Skip playable animation if player is pressing button
                _rewardDirector.time = _rewardDirector.duration;
                return;
            }

            // When no special reward is left, the press announces that every reward has been
            // shown.
            if (!ShowSpecialReward())
            {
                _allRewardsShownEvent?.Invoke();
            }
        }
        
        #region PlayableGraph extern calls
            [Preserve]
            public void InitWithMultipliedRewards()
            {
                // Rebuilds the texts and the resource panel from the values Initialize stored;
                // before Initialize those values are null and nothing is set.
                var currencyTypeDataMapper = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>
                    .Instance
                    .GetScriptableObject<CurrencyTypeDataMapper>();
                InitReward(_initialRewards, _multipliedRewards, _rewardMultiplier, currencyTypeDataMapper);
            }

            // PlayableDirector call
            [Preserve]
            public void OnNextRewardAskedButtonPressed()
            {
                AskNextReward();
            }

            [Preserve]
            public async void ShowDriveRatingTiers()
            {
                // Resources are multiplied only after the tier display has finished showing.
                await _rewardDriveRatingTiers.Show(true, true, true);
                _rewardPanelResources.MultiplyResources();
            }

            /// <returns>True if there is specialRewards, false otherwise</returns>
            [Preserve]
            public bool ShowSpecialReward()
            {
                // Returns false both before Initialize and once every queued reward has been
                // shown.
                if (_specialRewards == null || _specialRewardIndex >= _specialRewards.Count)
                {
                    return false;
                }
                
                // Get the new reward
                var currentSpecialReward = _specialRewards[_specialRewardIndex];
                // The index moves forward before the type check, so an unsupported reward is
                // passed over and the next press shows the one after it.
                _specialRewardIndex++;

                // Rewards and retrieve their name
                switch (currentSpecialReward)
                {
                    case CurrencyReward currencyReward:
                        _specialRewardText.text = currencyReward.Currency.Format(CurrencyFormatStyle.WithIcon);
                        break;
                    case VehicleModelReward vehicleRewardedModel:
                        _specialRewardText.text = GCU3VehicleNameHelper.ComputeVehicleNameFromModelId(vehicleRewardedModel.VehicleConfiguration.ModelUniqueId);
                        break;
                    case VehiclePartReward rewardVehiclePart:
                        _specialRewardText.text = GCU3VehiclePartNameHelper.ComputeVehiclePartNameFromId(rewardVehiclePart.VehiclePartId);
                        break;
                    case VehiclePaintReward rewardedVehiclePaintPalette:
                        _specialRewardText.text = GCU3VehiclePaintNameHelper.ComputeVehiclePaintPaletteFromId(rewardedVehiclePaintPalette.VehiclePaintPaletteId);
                        break;
                    case EngineerReward:
                        _specialRewardText.text = _engineerRewardLocalizedString.Text;
                        break;
                    default:
                        Common.IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Special reward of wrong type found : " + currentSpecialReward.GetType().Name + ".");
                        // Still returns true, so AskNextReward does not raise AllRewardsShown; the
                        // text and animation stay as they were.
                        return true;
                }

                // Show the final text
                _onSpecialRewardShowEvent.Invoke();
                // Rewinding to 0 replays the animation for each reward, even if the previous one
                // is still playing.
                _specialRewardDirector.time = 0;
                _specialRewardDirector.Play();
                return true;
            }
        #endregion

        /// <param name="currencyTypeDataMapper">Used to differentiate main currency from other currencies/resources</param>
        private void InitReward(IReward initialReward, IReward finalReward, double rewardMultiplier, CurrencyTypeDataMapper currencyTypeDataMapper)
        {
            // Currency Reward
            if (initialReward is CurrencyReward initialCurrencyReward && 
                finalReward is CurrencyReward finalCurrencyReward)
            {
                // Runs only when both rewards are single currencies. The branch below handles two
                // lists, and any other pairing sets no text or panel.
                InitCurrencyReward(initialCurrencyReward, finalCurrencyReward, rewardMultiplier, currencyTypeDataMapper);
            }
            // At least one Item reward
            else if (initialReward is ListReward initialListReward && finalReward is ListReward finalListReward)
            {
                // Main Currency reward ?
                var rewards = initialListReward.Rewards;
                // The main currency text is set from the initial list, while the panel gets both the
                // initial and the final list.
                var mainCurrencyFound = InitMainCurrencyReward(in rewards, currencyTypeDataMapper);
                InitListReward(initialListReward, rewardMultiplier, finalListReward);
            }
        }
        
        /// <param name="rewards">Rewards can end with "Rewards"</param>
        private void FillSpecialRewards(ListReward rewards)
        {
            // Depth-first, with nested lists expanded in place so rewards keep their listed order;
            // for example, [A, [B, C], D] queues A, B, C, D.
            foreach (var reward in rewards.Rewards)
            {
                if (reward is ListReward listReward)
                {
                    FillSpecialRewards(listReward);
                    continue;
                }

                _specialRewards.Add(reward);
            }
        }

        /// <param name="reward">Rewards can end with "Rewards"</param>
        private void FillMandatorySpecialRewards(IReward reward)
        {
            // Unlike FillSpecialRewards, this queues only engineer, vehicle model, part and paint
            // rewards; currencies and any other types inside the lists are ignored.
            if (reward is ListReward listReward)
            {
                foreach (var subReward in listReward.Rewards)
                {
                    FillMandatorySpecialRewards(subReward);
                }
            }
            else if (reward is EngineerReward engineerReward)
            {
                _specialRewards.Add(engineerReward);
            }
            else if (reward is VehicleModelReward vehicleModelReward)
            {
                _specialRewards.Add(vehicleModelReward);
            }
            else if (reward is VehiclePartReward vehiclePartReward)
            {
                _specialRewards.Add(vehiclePartReward);
            }
            else if (reward is VehiclePaintReward vehiclePaintReward)
            {
                _specialRewards.Add(vehiclePaintReward);
            }
        }

        /// <param name="currencyTypeDataMapper">Used to differentiate main currency from other currencies/resources</param>
        private void InitCurrencyReward(CurrencyReward initialReward, CurrencyReward finalReward, double rewardMultiplier, CurrencyTypeDataMapper currencyTypeDataMapper)
        {
            // If || Else statement :
            // They are both main currency || They are not main currency
            if (initialReward.Currency.CurrencyTypeId == currencyTypeDataMapper.MainCurrencyUid)
            {
                // Init texts
                _rewardCurrency.TextIncrementAnimation.SetPrefix(GCU3TextIcon.CURRENCY_CREDITS + string.Empty);
                _echoRewardCurrency.TextIncrementAnimation.SetPrefix(GCU3TextIcon.CURRENCY_CREDITS + string.Empty);

                // Both texts start from the initial credits; the final amount is not applied here.
                int initialValue = initialReward.Currency.Credits;
                _rewardCurrency.SetValue(in initialValue);
                _echoRewardCurrency.SetValue(in initialValue);
            }
            else
            {
                // Multiply the values over of the initial values
                _rewardPanelResources.Initialize(initialReward, finalReward, (float) rewardMultiplier);
            }
        }
        
        /// <param name="listReward">Initial values</param>
        /// <param name="rewardMultiplier">Used to reach the final values</param>
        /// <param name="finalListReward">Final / Complete values</param>
        private void InitListReward(ListReward listReward, double rewardMultiplier, ListReward finalListReward)
        {
            // Init texts with base value : no multiplier appliance
            _rewardPanelResources.Initialize(listReward, finalListReward, (float) rewardMultiplier);
        }
        
        /// <returns>True if main currency present, false if not</returns>
        private bool InitMainCurrencyReward(in List<IReward> rewards, CurrencyTypeDataMapper currencyTypeDataMapper)
        {
            // Searches depth-first and stops at the first main-currency reward, including one
            // inside a nested list. For example, [Resource, [Credits 500]] sets both texts to 500
            // and returns true. A list with no main currency leaves the texts untouched and
            // returns false.
            int count = rewards.Count;
            for (int i = 0; i < count; i++)
            {
                switch (rewards[i])
                {
                    case ListReward listReward:
                        var subListRewards = listReward.Rewards;
                        if (InitMainCurrencyReward(in subListRewards, currencyTypeDataMapper))
                            return true;
                        break;
                    case CurrencyReward currencyReward:
                        // Init texts
                        if (currencyTypeDataMapper.MainCurrencyUid == currencyReward.Currency.CurrencyTypeId)
                        {
                            _rewardCurrency.TextIncrementAnimation.SetPrefix(GCU3TextIcon.CURRENCY_CREDITS + " ");
                            _echoRewardCurrency.TextIncrementAnimation.SetPrefix(GCU3TextIcon.CURRENCY_CREDITS + " ");

                            int initialValue = currencyReward.Currency.Credits;
                            _rewardCurrency.SetValue(in initialValue);
                            _echoRewardCurrency.SetValue(in initialValue);
                            return true;
                        }
                        // A non-main currency is left to the resource panel and the search goes
                        // on.
                        break;
                }
            }

            return false;
        }
        
    }
    
    /// <summary>
    /// Focus context for the reward menu. The UI is disabled when it loses focus, and focus then
    /// returns to the owner context; the shared GCU3 rule decides when losing focus may disable it.
    /// </summary>
    public sealed class RaceRewardMenuContext : MenuContext, GCU3.UI.IVirtualMouseDisplayerMenuContext
    {
        public RaceRewardMenuContext(BaseUIHandler handler, MenuContext ownerContext = null)
            : base(handler, ownerContext, ActionFlags.DisableUIOnLostFocus | ActionFlags.ChangeFocusToOwnerOnUIDisabled, OptionFlags.None)
        {
            // Back input is turned off for this menu, and its UI is enabled only while it has
            // focus.
            IsUsingBack = false;
            EnableUIOnlyWhenFocused = true;
        }

        /// <summary>
        /// This menu always displays the virtual mouse.
        /// </summary>
        public bool IsMouseDisplayed => true;
        
        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            return GCU3.UI.GCU3MenuHelper.AllowDisableUIOnLostFocus(in focusInfos);
        }
    }
    
}
