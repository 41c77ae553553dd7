/*
 * Runs the leaderboard screen for one race, switching between a podium panel and an around-player
 * panel, cycling through editor-listed vehicle categories, and showing an error block when loading
 * fails. Init stores the race, race context and starting category. Show loads the row prefab once,
 * then InitLeaderboardsWithGivenIdentifier signs in if needed and initializes both panels with the
 * identifier LeaderboardHelper builds for the current race and category. The shared _isLoading
 * flag blocks overlapping loads and view changes, and _needToReload records a failed load that can
 * be retried. LeaderboardMenuContext maps input actions onto the public methods.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.Store.Leaderboard;
using Drasario.Store.Leaderboard.Exceptions;
using Drasario.StoreCommon;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public class LeaderboardMenu : IRefreshableEdgeBarsMenu<LeaderboardMenuContext>
    {
        [Header("Leaderboard"), SerializeField]
        private LeaderboardPodiumPanel _leaderboardPodiumPanel;

        [SerializeField]
        private LeaderboardAroundPlayerPanel _leaderboardAroundPlayerPanel;

        [Header("GameObject"), SerializeField]
        private GameObject _leaderboardRootGameObject;
        [SerializeField]
        private GameObject _errorRootGameObject;

        [Header("Localization"), SerializeField]
        private TextMeshProUGUI _categoryNameText;
        [SerializeField]
        private TextMeshProUGUI _raceNameText;

        [Header("Parameters"), SerializeField]
        private AssetReference _leaderboardItemAsset;

        /// <summary>
        /// One of the first three help bar entries is added depending on load and view state, then
        /// one of the two lists depending on race context.
        /// </summary>
        [Header("Helpbar Elements"), SerializeField, UniqueIdLinker(typeof(HelpBarElement)),]
        private UniqueId _podiumHelpBarElement = UniqueId.Invalid;
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement)),]
        private UniqueId _aroundPlayerHelpBarElement = UniqueId.Invalid;
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement)),]
        private UniqueId _tryToReloadHelpBarElement = UniqueId.Invalid;
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _notInRaceHelpBarElements = new List<UniqueId>();
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _inRaceHelpBarElements = new List<UniqueId>();

        /// <summary>
        /// Passed to both panels as the exact number of rows each must show.
        /// </summary>
        [SerializeField]
        private int _leaderBoardElementsCount = 12;
        [SerializeField, UniqueIdLinker(typeof(VehicleCategory))]
        private List<UniqueId> _vehicleCategoryIdList = new List<UniqueId>();


        [Header("Errors"), SerializeField]
        private LocalizedTextMeshPro _errorTextMeshPro;
        [SerializeField]
        private LocalizedString _basicErrorText;
        [SerializeField]
        private LocalizedString _notLoginErrorText;

        private UniqueId _currentRaceUniqueID = UniqueId.Invalid;

        /// <summary>
        /// True when the podium panel is the one on screen; forced true whenever the player has no
        /// score.
        /// </summary>
        private bool _isPodiumLeaderboard;
        /// <summary>
        /// Prefab loaded from Addressables on the first Show and reused afterwards for every panel
        /// instantiation.
        /// </summary>
        private GameObject _leaderboardItemLoadedRef;

        /// <summary>
        /// Index into _vehicleCategoryIdList; the axis handlers wrap it around at both ends.
        /// </summary>
        private int _currentVehicleCategoryIndex = 0;
        /// <summary>
        /// Set for the whole of InitLeaderboardsWithGivenIdentifier, including its early returns,
        /// because the finally block clears it.
        /// </summary>
        private bool _isLoading = false;

        private bool _isRaceContext = false;
        public bool IsRaceContext => _isRaceContext;

        /// <summary>
        /// True after a failed load; it enables TryToReloadLeaderboard and adds the reload help bar
        /// entry.
        /// </summary>
        private bool _needToReload = false;


        /// <summary>
        /// If firstDisplayedCategory is not in the list, the index keeps its previous value; if it
        /// appears twice, the last match wins. Clearing the buffers makes both panels request fresh
        /// store data on the next load.
        /// </summary>
        public void Init(UniqueId raceId, bool isRaceContext, UniqueId firstDisplayedCategory = default, bool clearBuffer = false)
        {
            _currentRaceUniqueID = raceId;
            _isRaceContext = isRaceContext;
            UpdateTrackTitle(raceId);

            for (int i = 0; i < _vehicleCategoryIdList.Count; i++)
            {
                if (_vehicleCategoryIdList[i] == firstDisplayedCategory)
                    _currentVehicleCategoryIndex = i;
            }

            if (clearBuffer)
                ClearLeaderboardsBuffer();
        }

        private void UpdateTrackTitle(UniqueId raceId)
        {
            // A missing description only logs an error and leaves the previous race name on
            // screen.
            RaceDescription raceInfo = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<RacesCatalog>().GetDescription(raceId);

            if (raceInfo == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Can't find the desription for this id !");
                return;
            }

            _raceNameText.text = raceInfo.RaceName;
        }

        /// <summary>
        /// Runs as async void, so callers of Show continue before loading ends. Both panels are
        /// hidden first so no stale rows show during the load.
        /// </summary>
        public override async void Show()
        {
            base.Show();

            _isPodiumLeaderboard = false;

            _leaderboardPodiumPanel?.gameObject.SetActive(false);
            _leaderboardAroundPlayerPanel?.gameObject.SetActive(false);

            if (_leaderboardItemLoadedRef == null)
                _leaderboardItemLoadedRef = await LoadLeaderboardItemAssetAsync();

            // A failed prefab load shows the error block with the basic error text and skips the
            // store requests.
            if (_leaderboardItemLoadedRef == null)
                OnFailedToLoad(true);
            else
            {
                // The identifier from the out parameter is used as is, whatever the helper
                // returns.
                LeaderboardHelper.TryGetLeaderboardIdentifier(_currentRaceUniqueID, GetVehicleCategoryId(), out string identifier);
                await InitLeaderboardsWithGivenIdentifier(identifier);
            }

            // DisplayCorrectLeaderboard does nothing while another load still holds _isLoading.
            DisplayCorrectLeaderboard();
            RefreshVehicleCategoryText();
        }

        private void ClearLeaderboardsBuffer()
        {
            _leaderboardPodiumPanel.ClearBuffer();
            _leaderboardAroundPlayerPanel.ClearBuffer();
        }

        /// <summary>
        /// An out-of-range index, as with an empty category list, logs an error and yields
        /// UniqueId.Invalid instead of throwing.
        /// </summary>
        private UniqueId GetVehicleCategoryId()
        {
            if (_currentVehicleCategoryIndex > _vehicleCategoryIdList.Count - 1 || _currentVehicleCategoryIndex < 0)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"This index will generate an error [{_currentVehicleCategoryIndex}], please investigate !");
                return UniqueId.Invalid;
            }

            return _vehicleCategoryIdList[_currentVehicleCategoryIndex];
        }


        private async Task InitLeaderboardsWithGivenIdentifier(string identifier)
        {
            // A second call while one is running returns at once without loading anything.
            if (_isLoading) return;
            _isLoading = true;
            IDrasarioLogger.Log<GCU3Tags.Leaderboards>($"[Init] Leaderboards with identifier : [" + identifier + "]");

            try
            {
                ILoginStoreService loginStoreService;
                if (!StoreSingleton.Instance.TryGetService<ILoginStoreService>(out loginStoreService))
                {
                    IDrasarioLogger.LogError<GCU3Tags.Leaderboards>("There is no ILoginStoreService. The Authentification debug menu can't work without this service.");
                    OnFailedToLoad(false);
                    return;
                }

                bool isSigned = loginStoreService.IsLoggedIn;
                // Tries to sign in only when not already logged in.
                if (!isSigned) isSigned = await loginStoreService.SignIn();

                if (!isSigned)
                {
                    IDrasarioLogger.LogError<GCU3Tags.Leaderboards>("The player is not logged in, can't load the leaderboards.");
                    OnFailedToLoad(false);
                    return;
                }

                // The podium panel is initialized before the around-player panel, and a failure
                // here stops the second from running. Both failures show the basic error text.
                if (!await _leaderboardPodiumPanel.Init(_leaderboardItemLoadedRef, _leaderBoardElementsCount, identifier))
                {
                    IDrasarioLogger.LogError<GCU3Tags.Leaderboards>("Can't init the podium panel.");
                    OnFailedToLoad(true);
                    return;
                }
                    

                if (!await _leaderboardAroundPlayerPanel.Init(_leaderboardItemLoadedRef, _leaderBoardElementsCount, identifier))
                {
                    IDrasarioLogger.LogError<GCU3Tags.Leaderboards>("Can't init the around player panel.");
                    OnFailedToLoad(true);
                    return;
                }
                    

                // Reads the score flag that the around-player panel's fill has just set.
                if (!_leaderboardAroundPlayerPanel.PlayerHasScore)
                    _isPodiumLeaderboard = true;

                _needToReload = false;
                _leaderboardRootGameObject.SetActive(!_needToReload);
                _errorRootGameObject.SetActive(_needToReload);
            }
            catch(System.Exception e)
            {
                // Any exception, including one from a panel's fill, ends here and shows the
                // not-logged-in error text.
                IDrasarioLogger.LogError<GCU3Tags.Leaderboards>($"Fail to init the leaderboards : [{e.Message}].");
                OnFailedToLoad(false);
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Shows the error block and hides the leaderboards; true selects _basicErrorText and false
        /// selects _notLoginErrorText.
        /// </summary>
        private void OnFailedToLoad(bool isLogin)
        {
            _needToReload = true;
            _leaderboardRootGameObject.SetActive(!_needToReload);
            _errorRootGameObject.SetActive(_needToReload);

            if (isLogin)
                _errorTextMeshPro.SetUniqueId(_basicErrorText.Identifier);
            else  
                _errorTextMeshPro.SetUniqueId(_notLoginErrorText.Identifier);

        }

        private async Task<GameObject> LoadLeaderboardItemAssetAsync()
        {
            // Status is checked only after awaiting the handle's task. On failure null is
            // returned, which Show turns into an error display.
            var handle = _leaderboardItemAsset.LoadAssetAsync<GameObject>();
            await handle.Task;

            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                return handle.Result;
            }

            IDrasarioLogger.LogError<GCU3Tags.UI>("Failed to load LeaderboardItem prefab from Addressables.");
            return null;
        }

        /// <summary>
        /// Acts only after a failed load and while no load is running; otherwise a reload press
        /// does nothing.
        /// </summary>
        public async void TryToReloadLeaderboard()
        {
            if (_isLoading || !_needToReload) return;
            LeaderboardHelper.TryGetLeaderboardIdentifier(_currentRaceUniqueID, GetVehicleCategoryId(), out string identifier);
            await InitLeaderboardsWithGivenIdentifier(identifier);
            DisplayCorrectLeaderboard();
        }

        /// <summary>
        /// The help bar refresh runs before the panels are toggled, and GetHelpBarElementUniqueIds
        /// reads the same state. The GetFirstSelectable result is not used here.
        /// </summary>
        public void DisplayCorrectLeaderboard()
        {
            if (_isLoading) return;

            if (!_leaderboardAroundPlayerPanel.PlayerHasScore)
                _isPodiumLeaderboard = true;

            RequestHelpBarRefresh();

            _leaderboardPodiumPanel.gameObject.SetActive(_isPodiumLeaderboard);
            _leaderboardAroundPlayerPanel.gameObject.SetActive(!_isPodiumLeaderboard);

            GetFirstSelectable();
        }

        /// <summary>
        /// With no player score, DisplayCorrectLeaderboard forces the podium back, so switching
        /// changes the view only when the player has a score.
        /// </summary>
        public void SwitchLeaderboard()
        {
            _isPodiumLeaderboard = !_isPodiumLeaderboard;
            DisplayCorrectLeaderboard();
        }

        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            List<UniqueId> ids = new List<UniqueId>(base.GetHelpBarElementUniqueIds());

            // Priority order: the reload hint first, then the podium hint only when the player has
            // a score and can switch away, then the around-player hint. A player without a score
            // viewing the podium gets none of the three.
            if (_needToReload)
                ids.Add(_tryToReloadHelpBarElement);
            else if (_isPodiumLeaderboard && _leaderboardAroundPlayerPanel.PlayerHasScore)
                ids.Add(_podiumHelpBarElement);
            else if (!_isPodiumLeaderboard)
                ids.Add(_aroundPlayerHelpBarElement);

            if (_isRaceContext)
                ids.AddRange(_inRaceHelpBarElements);
            else
                ids.AddRange(_notInRaceHelpBarElements);

            return ids;
        }

        public async Task OnAlternativeAxisLeftPressed()
        {
            if (_isLoading) return;

            // Wraps to the last category below zero. With an empty list the index becomes -1, and
            // GetVehicleCategoryId logs an error.
            _currentVehicleCategoryIndex--;
            if (_currentVehicleCategoryIndex < 0)
                _currentVehicleCategoryIndex = _vehicleCategoryIdList.Count - 1;

            LeaderboardHelper.TryGetLeaderboardIdentifier(_currentRaceUniqueID, GetVehicleCategoryId(), out string identifier);
            // The category label updates before the load, so it changes at once.
            RefreshVehicleCategoryText();
            await InitLeaderboardsWithGivenIdentifier(identifier);
            DisplayCorrectLeaderboard();
        }

        public async Task OnAlternativeAxisRightPressed()
        {
            if (_isLoading) return;

            // Wraps to the first category past the end.
            _currentVehicleCategoryIndex++;
            if (_currentVehicleCategoryIndex > _vehicleCategoryIdList.Count - 1)
                _currentVehicleCategoryIndex = 0;

            LeaderboardHelper.TryGetLeaderboardIdentifier(_currentRaceUniqueID, GetVehicleCategoryId(), out string identifier);
            RefreshVehicleCategoryText();
            await InitLeaderboardsWithGivenIdentifier(identifier);
            DisplayCorrectLeaderboard();
        }

        public void RefreshVehicleCategoryText()
        {
            // The category name and color come from the vehicle catalog's GCU3 configuration
            // extension. An unknown id logs an error and leaves the label unchanged.
            var extension = BaseSceneSingleton<DatabaseManager>.Instance
                .GetCatalog<Drasario.Racing.Catalogs.VehicleCatalog>().Data.Configuration
                .GetExtension<GCU3VehicleCatalogConfigurationExtension>();

            UniqueId vehicleCategoryId = GetVehicleCategoryId();

            if (!extension.TryGetVehicleCategory(vehicleCategoryId, out VehicleCategory vehicleCategory))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"Can't find category with a vehicle of Ip {vehicleCategoryId}");
                return;
            }

            _categoryNameText.text = vehicleCategory.Name;
            _categoryNameText.color = vehicleCategory.BackgroundColor;
        }

        public override GameObject GetFirstSelectable() => base.GetFirstSelectable();
    }


    /// <summary>
    /// Input context for LeaderboardMenu that turns on back, submit, both alternative actions and
    /// both alternative axes, and always shows the virtual mouse.
    /// </summary>
    public class LeaderboardMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        private LeaderboardMenu _leaderboardMenu;
        public bool IsMouseDisplayed => true;

        public LeaderboardMenuContext(LeaderboardMenu handler, MenuContext ownerContext = null)
            : base(handler, ownerContext,
                ActionFlags.UseBack,
                OptionFlags.None)
        {
            IsUsingBack = true;
            IsUsingSubmit = true;
            IsUsingAlternativeMenu = true;
            IsUsingAlternativeMenu2 = true;
            IsUsingAlternativeAxisLeft = true;
            IsUsingAlternativeAxisRight = true;
            EnableUIOnlyWhenFocused = true;
            _leaderboardMenu = handler;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            // Acts only when the menu is enabled and the event has not been used. Outside a race
            // context, the base cancel handling runs and then the menu hides. In a race context,
            // the second block hides the menu without calling the base handler.
            LeaderboardMenu leaderboardMenu = Handler as LeaderboardMenu;

            if (leaderboardMenu.Enabled)
            {
                if (eventData == null || !eventData.used)
                {
                    if (!leaderboardMenu.IsRaceContext)
                    {
                        base._OnCancel(eventData);
                        leaderboardMenu.Hide();
                    }
                    
                }
            }

            if (leaderboardMenu.Enabled)
            {
                if (eventData == null || !eventData.used)
                {
                    if (leaderboardMenu.IsRaceContext)
                    {
                        leaderboardMenu.Hide();
                    }

                }
            }
        }

        protected override void _OnAlternativeMenu(BaseEventData eventData)
        {
            base._OnAlternativeMenu(eventData);

            // The first alternative action retries a failed load.
            if(_leaderboardMenu != null)
                _leaderboardMenu.TryToReloadLeaderboard();
        }

        protected override void _OnAlternativeMenu2(BaseEventData eventData)
        {
            base._OnAlternativeMenu2(eventData);

            // The second alternative action toggles between the podium and around-player views.
            if (_leaderboardMenu != null)
                _leaderboardMenu.SwitchLeaderboard();
        }

        protected override void _OnAlternativeAxisLeft(BaseEventData eventData)
        {
            base._OnAlternativeAxisLeft(eventData);

            // The returned task is not awaited, so the handler returns while the new category is
            // still loading.
            if (_leaderboardMenu != null)
                _leaderboardMenu.OnAlternativeAxisLeftPressed();
        }

        protected override void _OnAlternativeAxisRight(BaseEventData eventData)
        {
            base._OnAlternativeAxisRight(eventData);

            if (_leaderboardMenu != null)
                _leaderboardMenu.OnAlternativeAxisRightPressed();
        }
    }
}
