/*
 * Drives a race selection screen whose scrollable entries are races, next-chapter entries or
 * travel entries. Previewing an entry records it as the single current kind, fills the matching
 * info panels and raises the matching preview event; pressing then raises the selected event for
 * whichever kind was last previewed, unless an input preventer is registered. Around the list it
 * shows unique rewards for uncompleted events, a leaderboard help bar entry and shortcut for time
 * attack races, and a workshop panel counting engineers assigned to the map's building. Initialize
 * must run before use, and Show and Hide add and remove the engineers button listener as a pair.
 */
using DG.Tweening;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Audio;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Save;
using JetBrains.Annotations;
using MoreMountains.Feedbacks;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Timeline;
using UnityEngine.UI;
using I2.Loc;
using Drasario.GCU3.Game.Save;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class RaceSelectionMenu : IRefreshableEdgeBarsMenu<RaceSelectionMenuContext>, IMultiplayerMenu, IFullScreenMenu
    {
        #region Serialized Fields

        [Header("Race Selection")]
        [SerializeField] private GameObject _raceSelectionContainer;
        [SerializeField] private ScrollableItemsPanelsContainer _raceItemsPanel;
        [SerializeField] private RaceSelectionInfoPanel _infoPanel;
        [SerializeField] private RaceObjectivePanel _raceObjectivePanel;
        [SerializeField] private GameObject _newChapterInfoPanel;
        [SerializeField] private GameObject _uniqueRewardsContainer;
        [SerializeField] private RewardsListPanel _uniqueRewardsPanel;
        [SerializeField] private MapPreviewHandler _mapPreviewHandler;

        #region Engineers

        /// <summary>
        /// Identifies the building blueprint tied to this map; it must resolve to a
        /// BuildingBlueprintRanked in the building catalog, or the workshop refresh and the
        /// engineers button log an error and stop.
        /// </summary>
        [Header("Engineers")]
        [SerializeField, UniqueIdLinker(typeof(BuildingBlueprint))] private UniqueId _mapBuildingBlueprintUniqueID = UniqueId.Invalid;


        [SerializeField] private ButtonUIHandler _engineerButtonUIHandler;
        [SerializeField] private Button _engineersButton;
        /// <summary>
        /// Hidden when there is no current game mode or it lacks the engineers assignment module;
        /// shown only after both counters are filled.
        /// </summary>
        [SerializeField] private GameObject _workshopPanel;
        [SerializeField] private TextDisplayer _engineerCurrentAssignationTextDisplayer;
        [SerializeField] private TextDisplayer _engineerMaximumAssignationTextDisplayer;

        #endregion

        #region Leaderboard

        /// <summary>
        /// Help bar entry added only while a time attack race is previewed;
        /// OnAlternativeMenu2Clicked opens the leaderboard under the same condition.
        /// </summary>
        [Header("Leaderboard")]
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))] private UniqueId _leaderboardHelpbarElement = UniqueId.Invalid;
        #endregion

        #endregion

        #region Private Fields

        /// <summary>
        /// After any preview of a known kind, at most one of these three is non-null;
        /// OnButtonPressed checks them in this order.
        /// </summary>
        private RaceSelectionDataElement _currentButtonRaceSelectionData;
        private NextChapterSelectionDataElement _nextChapterSelectionDataElement;
        private TravelSelectionDataElement _travelSelectionDataElement;
        /// <summary>
        /// True only when the data has exactly one page; passed to the info panel on each race
        /// preview.
        /// </summary>
        private bool _showRaceModeName;
        /// <summary>
        /// Set in Initialize; drives both wallet properties and the second argument to the panel's
        /// InitializeFromData.
        /// </summary>
        private bool _isInCareerMode = false;
        /// <summary>
        /// Created lazily by AddInputPreventer; while it holds any entry, presses are ignored.
        /// </summary>
        private Preventer<object> _inputPreventer;

        private Action<RaceSelectionDataElement> _raceSelectedEvent;
        private Action<NextChapterSelectionDataElement> _nextChapterSelectedEvent;
        private Action<TravelSelectionDataElement> _travelSelectedEvent;
        private Action<NextChapterSelectionDataElement> _nextChapterPreviewedEvent;
        private Action<TravelSelectionDataElement> _travelPreviewedEvent;
        private Action<RaceSelectionDataElement> _racePreviewedEvent;

        #endregion

        #region Public Properties

        public override bool IsShowWalletMainCurrency => _isInCareerMode;
        public override bool IsShowWalletResources => _isInCareerMode;
        public bool IsMultiplayer => false;
        public int ResponsiblePlayerId => 0;

        public MapPreviewHandler MapPreviewHandler => _mapPreviewHandler;
        public GameObject RaceSelectionContainer => _raceSelectionContainer;

        #endregion

        #region Public Methods

        /// <summary>
        /// Like every event below, adding first removes the same delegate, so a handler is never
        /// subscribed twice; two adds of H followed by one raise invoke H once.
        /// </summary>
        public event Action<RaceSelectionDataElement> RaceSelected
        {
            add
            {
                _raceSelectedEvent -= value;
                _raceSelectedEvent += value;
            }

            remove { _raceSelectedEvent -= value; }
        }

        public event Action<NextChapterSelectionDataElement> NextChapterSelectedEvent
        {
            add
            {
                _nextChapterSelectedEvent -= value;
                _nextChapterSelectedEvent += value;
            }

            remove { _nextChapterSelectedEvent -= value; }
        }

        public event Action<TravelSelectionDataElement> TravelSelectedEvent
        {
            add
            {
                _travelSelectedEvent -= value;
                _travelSelectedEvent += value;
            }

            remove { _travelSelectedEvent -= value; }
        }

        public event Action<NextChapterSelectionDataElement> NextChapterPreviewedEvent
        {
            add
            {
                _nextChapterPreviewedEvent -= value;
                _nextChapterPreviewedEvent += value;
            }

            remove { _nextChapterPreviewedEvent -= value; }
        }

        public event Action<TravelSelectionDataElement> TravelPreviewedEvent
        {
            add
            {
                _travelPreviewedEvent -= value;
                _travelPreviewedEvent += value;
            }

            remove { _travelPreviewedEvent -= value; }
        }

        public event Action<RaceSelectionDataElement> RacePreviewed
        {
            add
            {
                _racePreviewedEvent -= value;
                _racePreviewedEvent += value;
            }

            remove { _racePreviewedEvent -= value; }
        }

        /// <summary>
        /// Career mode is read first because the wallet properties and the panel setup depend on
        /// it: outside career mode the panel receives true as its second argument, inside it false.
        /// </summary>
        public void Initialize(in ScrollableItemsData data)
        {
            _isInCareerMode = GCU3GameModeHelper.IsInCareerMode();

            _mapPreviewHandler.Initialize();

            _raceItemsPanel.ButtonPressed += OnButtonPressed;
            _raceItemsPanel.ButtonPreviewed += OnButtonPreviewed;

            _raceItemsPanel.InitializeFromData(in data, !_isInCareerMode);

            // A data object with one page gives true, one with three pages gives false, and null
            // data gives false through the short-circuit.
            _showRaceModeName = data != null && data.DataPagesList.Count == 1;
        }

        /// <summary>
        /// Creates the preventer on first use; each registered object blocks presses until it is
        /// passed to RemoveInputPreventer.
        /// </summary>
        public void AddInputPreventer(object preventer)
        {
            if (_inputPreventer == null)
            {
                _inputPreventer = new Preventer<object>();
            }

            _inputPreventer.Add(preventer);
        }

        /// <summary>
        /// Expects AddInputPreventer to have run at least once, since the preventer is only created
        /// there.
        /// </summary>
        public void RemoveInputPreventer(object preventer)
        {
            _inputPreventer.Remove(preventer);
        }

        /// <summary>
        /// A null or empty key disables the tooltip; the key is still passed to
        /// SetLocalizedTooltipText in either case.
        /// </summary>
        public void SetEngineerToolTip(in string toolTiplocalizedKey)
        {
            _engineerButtonUIHandler.EnableTooltip(!string.IsNullOrEmpty(toolTiplocalizedKey));
            _engineerButtonUIHandler.SetLocalizedTooltipText(toolTiplocalizedKey);
        }

        public override GameObject GetFirstSelectable()
        {
            if (_raceItemsPanel != null)
            {
                Selectable firstSelectable = _raceItemsPanel.GetFirstSelectable();

                if (firstSelectable != null)
                {
                    return firstSelectable.gameObject;
                }
            }

            return base.GetFirstSelectable();
        }

        /// <summary>
        /// Returns false with UniqueId.Invalid when nothing was previewed or the last preview was
        /// not a race; otherwise returns the previewed race's event id.
        /// </summary>
        public bool TryGetCurrentlyPreviewedEventUid(out UniqueId uniqueId)
        {
            uniqueId = UniqueId.Invalid;

            if (_currentButtonRaceSelectionData == null)
            {
                return false;
            }

            uniqueId = _currentButtonRaceSelectionData.EventUniqueId;

            return true;
        }

        /// <summary>
        /// Page navigation is delegated to the panel, and its success flag is returned as is.
        /// </summary>
        public bool TrySelectNextPage()
        {
            return _raceItemsPanel.TrySelectNext();
        }

        public bool TrySelectPreviousPage()
        {
            return _raceItemsPanel.TrySelectPrevious();
        }

        #endregion

        #region Base Class Implementation

        /// <summary>
        /// Adds the engineers button listener on every Show; Hide removes it, so keeping the two
        /// paired keeps a single listener.
        /// </summary>
        public override void Show()
        {
            base.Show();
            _mapPreviewHandler.Show();
            _engineersButton.onClick.AddListener(OnEngineersButtonClicked);
        }

        /// <summary>
        /// Refreshes the workshop panel before enabling, so the counts reflect current assignments
        /// each time the UI turns on; disabling skips the refresh.
        /// </summary>
        public override void EnableUI(bool enable)
        {
            if (enable)
            {
                ManageEngineersButtonVisibility();
            }

            base.EnableUI(enable);
        }
        public void ManageEngineersButtonVisibility()
        {
            IGameMode currentGameMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode;

            //Check if there is the engineers assignement module

            if(currentGameMode == null || currentGameMode.TryGetFirstModuleOfType(out EngineersAssignementGamemodeModule _) == false)
            {
                _workshopPanel.gameObject.SetActive(false);
                return;
            }

            //Cheack if the building exist in the catalog to be displayed
            if (!BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(_mapBuildingBlueprintUniqueID, out BuildingBlueprint blueprint) || blueprint is not BuildingBlueprintRanked buildingBlueprint)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>("Can't find the [BuildingBlueprintRanked] associated with the map ! Verifiy this id [" + _mapBuildingBlueprintUniqueID + "]");
                return;
            }

            if(BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out EngineersAssignementGamemodeModule engineerModule) == false)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>("There is no [EngineersAssignementMenuModule] !");
                return;
            }

            // Stays zero when the module reports no assignment for this building. Two assigned
            // engineers and a blueprint with three passive entries display 2 and 3.
            int engineerCount = 0;

            if(engineerModule.TryGetEngineersAssignedOnGivenBuilding(_mapBuildingBlueprintUniqueID, out IReadOnlyList<UniqueId> engineerList))
            {
                engineerCount = engineerList.Count;
            }


            _engineerCurrentAssignationTextDisplayer.Initialize(engineerCount.ToString());
            _engineerMaximumAssignationTextDisplayer.Initialize(buildingBlueprint.PassivesExtension.PassiveDataList.Count.ToString());

            _workshopPanel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Removes the listener added by Show before the base hide runs.
        /// </summary>
        public override void Hide()
        {
            _engineersButton.onClick.RemoveListener(OnEngineersButtonClicked);
            base.Hide();
        }

        /// <summary>
        /// Clears the race events and the previewed race, unsubscribes from the panel and deletes
        /// the input preventer before base cleanup.
        /// </summary>
        protected override void OnDestroy()
        {
            _raceSelectedEvent = null;
            _racePreviewedEvent = null;
            _currentButtonRaceSelectionData = null;

            if (_raceItemsPanel != null)
            {
                _raceItemsPanel.ButtonPressed -= OnButtonPressed;
                _raceItemsPanel.ButtonPreviewed -= OnButtonPreviewed;
            }

            if (_inputPreventer != null)
            {
                _inputPreventer.Delete();
                _inputPreventer = null;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Hides both reward views when the event has no rewards, when its completion state cannot
        /// be read or it is already completed, or when it yields no unique rewards; only an
        /// uncompleted event with at least one unique reward shows and fills the panel.
        /// </summary>
        private void InitializeUniqueRewards(in UniqueId eventUniqueId)
        {
            if (GCU3RewardHelper.TryGetRewardsFromEventUniqueId(in eventUniqueId, out CatalogEventRewards eventRewards) == false)
            {
                _uniqueRewardsContainer.gameObject.SetActive(false);
                _uniqueRewardsPanel.gameObject.SetActive(false);

                return;
            }

            if (GCU3StoryProgressionHelper.TryIsEventCompleted(in eventUniqueId, out bool completed) == false || completed == true)
            {
                _uniqueRewardsContainer.gameObject.SetActive(false);
                _uniqueRewardsPanel.gameObject.SetActive(false);

                return;
            }

            GCU3RewardHelper.ComputeUniqueRewards(in eventRewards, out List<IReward> uniqueRewardsFromEvent);

            if (uniqueRewardsFromEvent.Count <= 0 || completed == true)
            {
                _uniqueRewardsContainer.gameObject.SetActive(false);
                _uniqueRewardsPanel.gameObject.SetActive(false);

                return;
            }

            _uniqueRewardsContainer.gameObject.SetActive(true);
            _uniqueRewardsPanel.gameObject.SetActive(true);

            _uniqueRewardsPanel.Initialize(uniqueRewardsFromEvent);
        }

        /// <summary>
        /// Builds a new list on each call: the base elements, plus the leaderboard element when the
        /// previewed race uses a TimeAttackRaceModeSetup; OnButtonPreviewed calls
        /// RequestHelpBarRefresh after a race preview so this list follows the selection.
        /// </summary>
        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            List<UniqueId> elementIds = new List<UniqueId>();

            elementIds.AddRange(base.GetHelpBarElementUniqueIds());

            if (_currentButtonRaceSelectionData != null)
            {
                if (_currentButtonRaceSelectionData.Race.RaceModeSetup is TimeAttackRaceModeSetup)
                {
                    elementIds.Add(_leaderboardHelpbarElement);
                }
            }

            return elementIds;
        }

        /// <summary>
        /// Opens the leaderboard for the previewed race only when it is time attack, a game mode
        /// exists, that mode has a LeaderboardMenuModule and the race is a RaceDescription; any
        /// failed check returns with no message.
        /// </summary>
        public void OnAlternativeMenu2Clicked()
        {
            if (_currentButtonRaceSelectionData == null)
                return;

            if (_currentButtonRaceSelectionData.Race.RaceModeSetup is not TimeAttackRaceModeSetup)
                return;

            IGameMode currentGameMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode;

            if (currentGameMode == null)
                return;

            if (!currentGameMode.TryGetFirstModuleOfType(out LeaderboardMenuModule leaderboardMenuModule))
                return;

            if (_currentButtonRaceSelectionData.Race is not RaceDescription race)
                return;

            leaderboardMenuModule.PrefabInstance.Init(race.UniqueId, false);
            leaderboardMenuModule.PrefabInstance.Show();
        }


        #endregion

        #region Private methods
            
        /// <summary>
        /// The press is ignored while any preventer is registered.
        /// </summary>
        private void OnButtonPressed(ItemButton itemButton)
        {
            if(_inputPreventer != null && _inputPreventer.Count() > 0)
            {
                return;
            }

            // Checks the stored kinds in the order race, next chapter, travel; since only one can
            // be set, the last previewed kind is the one dispatched, and nothing happens if none
            // was previewed.
            if (_currentButtonRaceSelectionData != null)
            {
                // A negative button still raises RaceSelected; it only plays the restriction
                // animation on the info panel first.
                if (itemButton.ItemButtonData is INegativeButtonUIDataProvider neg && neg.IsNegativeButton)
                {
                    _infoPanel.PlayRaceRestrictionNegativeAnimation();
                }
                _raceSelectedEvent?.Invoke(_currentButtonRaceSelectionData);
                return;
            }

            if (_nextChapterSelectionDataElement != null)
            {
                _nextChapterSelectedEvent?.Invoke(_nextChapterSelectionDataElement);
                return;
            }
            
            if (_travelSelectionDataElement != null)
            {
                _travelSelectedEvent?.Invoke(_travelSelectionDataElement);
                return;
            }
        }

        private void OnButtonPreviewed(ItemButton itemButton)
        {
            // The null-conditional access lets a null button fall through all three casts without
            // changing any state.
            RaceSelectionDataElement raceSelectionDataElement = itemButton?.ItemButtonData as RaceSelectionDataElement;

            if (raceSelectionDataElement != null)
            {
                // A race preview stores the race, refreshes the info, objective, reward and map
                // previews, raises RacePreviewed, clears the other two kinds and requests a help
                // bar refresh so the leaderboard entry follows the selection.
                _currentButtonRaceSelectionData = raceSelectionDataElement;
                _infoPanel.gameObject.SetActive(true);
                _infoPanel.Initialize(in _currentButtonRaceSelectionData, in _showRaceModeName);
                _raceObjectivePanel.Display(_currentButtonRaceSelectionData);

                UniqueId eventUniqueId = _currentButtonRaceSelectionData.EventUniqueId;
                InitializeUniqueRewards(in eventUniqueId);

                _mapPreviewHandler?.Display(_currentButtonRaceSelectionData);
                _racePreviewedEvent?.Invoke(raceSelectionDataElement);

                _nextChapterSelectionDataElement = null;
                _newChapterInfoPanel.gameObject.SetActive(false);

                _travelSelectionDataElement = null;

                RequestHelpBarRefresh();

                return;
            }

            NextChapterSelectionDataElement nextChapterSelectionDataElement = itemButton?.ItemButtonData as NextChapterSelectionDataElement;

            // A chapter preview clears the race and travel data, hides the race info and rewards
            // container, blanks the objective panel and shows the chapter info panel.
            if (nextChapterSelectionDataElement != null)
            {
                _currentButtonRaceSelectionData = null;
                
                _infoPanel.gameObject.SetActive(false);
                _uniqueRewardsContainer.SetActive(false);

                _raceObjectivePanel.Display(null);

                _nextChapterSelectionDataElement = nextChapterSelectionDataElement;
                _newChapterInfoPanel.gameObject.SetActive(true);

                _travelSelectionDataElement = null;
                
                _nextChapterPreviewedEvent?.Invoke(_nextChapterSelectionDataElement);

                return;
            }
            
            // Data of none of the three kinds leaves every stored field and panel as it was.
            TravelSelectionDataElement travelSelectionDataElement = itemButton?.ItemButtonData as TravelSelectionDataElement;

            // A travel preview clears the race and chapter data and hides both info panels before
            // storing the travel entry.
            if (travelSelectionDataElement != null)
            {
                _currentButtonRaceSelectionData = null;
                
                _infoPanel.gameObject.SetActive(false);
                _uniqueRewardsContainer.SetActive(false);

                _raceObjectivePanel.Display(null);

                _nextChapterSelectionDataElement = null;
                _newChapterInfoPanel.gameObject.SetActive(false);

                _travelSelectionDataElement = travelSelectionDataElement;

                _travelPreviewedEvent?.Invoke(_travelSelectionDataElement);
            }
        }

        /// <summary>
        /// Resolves the map's ranked blueprint and the engineers menu module, then opens the
        /// assignment menu for that building; if either lookup fails, it logs an error and stops.
        /// </summary>
        private void OnEngineersButtonClicked()
        {
            if (!BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(_mapBuildingBlueprintUniqueID, out BuildingBlueprint blueprint) || blueprint is not BuildingBlueprintRanked buildingBlueprint)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>("Can't find the [BuildingBlueprintRanked] associated with the map ! Verifiy this id [" + _mapBuildingBlueprintUniqueID + "]");
                return;
            }

            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out EngineersAssignementMenuModule engMenuModule) == false)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>("There is no [EngineersAssignementMenuModule] !");
                return;
            }

            engMenuModule.PrefabInstance.Initialize(buildingBlueprint);
            engMenuModule.PrefabInstance.Show();
        }
        #endregion
    }
}
