using UnityEngine;
using UnityEngine.UI;
using Drasario.Common;
using Drasario.UI.PerformanceShop;
namespace Drasario.GCU3.Game.PerformanceShop {
    /// <summary>
    /// This behaviour handles ui display of the building (or the carDock holding the vehicle)
    /// </summary>
    public class BuildingUI : MonoBehaviour {
        private IBuilding _building;

        private LegacyUIPerfShopGauthIconMenu _gauthIconUI;


        /// <summary> If WIP displayed: WIP UI origin, else: null</summary>
        private GameObject _buildingWIPUIOrigin;

        #region -> Work in progress job pos

        /// <summary>Ratio of the building bounding box extents for the position of UI when a vehicle is being pimped</summary>
        [SerializeField, HideInInspector]
        private Vector3 _UIVehicleJobAnchorRatio = Vector3.zero;

        /// <summary>Ratio of the building bounding box extents for the position of UI when a vehicle is being pimped</summary>
        public Vector3 UIVehicleJobAnchorRatio {
            get => _UIVehicleJobAnchorRatio;
            set => _UIVehicleJobAnchorRatio = value;
        }

        /// <summary>World position offset for the position of UI when a vehicle is being pimped</summary>
        [SerializeField, HideInInspector]
        private Vector3 _UIVehicleJobAnchorOffset = Vector3.zero;
        /// <summary>World position offset for the position of UI when a vehicle is being pimped</summary>
        public Vector3 UIVehicleJobAnchorOffset {
            get => _UIVehicleJobAnchorOffset;
            set => _UIVehicleJobAnchorOffset = value;
        }

        /// <summary>Ratio of the building bounding box extents for the position of UI when the building is in construction</summary>
        [SerializeField, HideInInspector]
        private Vector3 _UIBuildingJobAnchorRatio = Vector3.zero;

        /// <summary>Ratio of the building bounding box extents for the position of UI when the building is in construction</summary>
        public Vector3 UIBuildingJobAnchorRatio {
            get => _UIBuildingJobAnchorRatio;
            set => _UIBuildingJobAnchorRatio = value;
        }

        /// <summary>World position offset for the position of UI when the building is in construction</summary>
        [SerializeField, HideInInspector]
        private Vector3 _UIBuildingJobAnchorOffset = Vector3.zero;
        /// <summary>World position offset for the position of UI when the building is in construction</summary>
        public Vector3 UIBuildingJobAnchorOffset {
            get => _UIBuildingJobAnchorOffset;
            set => _UIBuildingJobAnchorOffset = value;
        }

        #endregion


        #region -> Pending rewards

        /// <summary>Delay before autocollect reward. No auto collect if set to negative value </summary>
        [SerializeField, HideInInspector]
        private float _autoCollectDelay = 1f;

        /// <summary>Delay before autocollect reward. No auto collect if set to negative value </summary>
        [Drasario.Common.FieldTooltip("Delay before autocollect reward. No auto collect if set to negative value")]
        public float AutoCollectDelay {
            get => _autoCollectDelay;
            set => _autoCollectDelay = value;
        }

        /// <summary>If rewards available: "pending rewards" icon location of click, else: null</summary>
        private Button _pendingRewardsButton;

        /// <summary>If rewards icon displayed: "pending rewards" icon location of click, else: null</summary>
        [HideInInspector]
        public Button PendingRewardsIcon => _pendingRewardsButton;

        /// <summary>If rewards available: "pending rewards" UI origin, else: null</summary>
        private GameObject _pendingRewardsUIOrigin;


        #endregion

        /// <summary>
        /// Subscriptions are made here rather than in Awake, so PerformanceShopGameMode.Current and
        /// the IBuilding component must already exist; both are dereferenced without a null check.
        /// </summary>
        private void Start() {
            PerformanceShopGameMode gameMode = PerformanceShopGameMode.Current;

            _building = GetComponent<IBuilding>();

            _gauthIconUI = gameMode.LegacyPerformanceShopMenu;

            gameMode.PermissionsChanged += OnPermissionsChanged;
            _building.PhaseChanged += OnPhaseChanged;
            _building.BuildingUpdated += OnBuildingUpdated;
            _building.PendingRewardsChanged += OnPendingRewardsChanged;

            // Initial sync, since the events above only report later changes.
            RefreshIconsDisplay();
        }


        /// <summary>
        /// Each guard matters: the game mode may already be gone during teardown, and _building is
        /// null if Start never ran.
        /// </summary>
        private void OnDestroy() {
            if (PerformanceShopGameMode.Current != null) {
                PerformanceShopGameMode.Current.PermissionsChanged -= OnPermissionsChanged;
            }

            if (_building != null) {
                _building.PhaseChanged -= OnPhaseChanged;
                _building.BuildingUpdated -= OnBuildingUpdated;
                _building.PendingRewardsChanged -= OnPendingRewardsChanged;
                _building = null;
            }

            // Hiding the icons here also destroys the spawned anchor and button objects, which
            // would otherwise be left behind.
            SetIconWIPDisplayed(false);
            SetIconRewardsDisplayed(false);
            _gauthIconUI = null;
        }


        /// <summary>
        /// Recomputes both icons from current permissions and rewards; calling it twice is harmless
        /// because the setters only act when the state changes.
        /// </summary>
        private void RefreshIconsDisplay() {
            SetIconWIPDisplayed(CanDisplayWIP());
            SetIconRewardsDisplayed(CanDisplayRewards());
        }


        /// <summary>
        /// Always reports false, so SetIconWIPDisplayed only acts on a request to show, and in that
        /// branch it does nothing.
        /// </summary>
        private bool IsIconWIPDisplayed() => false;


        private bool CanDisplayWIP() {
            return PerformanceShopGameMode.Current != null
                && PerformanceShopGameMode.Current.HasPermissions(PermissionFlags.ShowWorkInProgressUI);
        }


        /// <summary>
        /// The WIP anchor is only ever destroyed here; no branch creates it, so
        /// _buildingWIPUIOrigin stays null unless set elsewhere.
        /// </summary>
        private void SetIconWIPDisplayed(bool displayed) {
            if (displayed != IsIconWIPDisplayed()) {
                if (!displayed) {
                    Destroy(_buildingWIPUIOrigin);
                    _buildingWIPUIOrigin = null;
                }
            }
        }


        /// <summary>
        /// Requires _buildingWIPUIOrigin to be non-null. While a vehicle is being pimped, the
        /// anchor follows the snap hotspot if one exists and is placed in local space; otherwise it
        /// is placed in world space around the bounds centre.
        /// </summary>
        private void ParentAndPlaceWIPUIOrigin(IBuilding building) {
            if (building.ProfilePhase.IsPimpingVehicle()) {
                Transform snapHotspot = transform.FindChildRecursively(BuildingCarDock.BuildingSnapHotspotName, true);

                if (snapHotspot == null) {
                    _buildingWIPUIOrigin.transform.SetParent(transform, false);
                } else {
                    _buildingWIPUIOrigin.transform.SetParent(snapHotspot, false);
                }

                // Local offset, e.g. ratio (0, 1, 0) with extents (2, 3, 2) plus offset (0, 0.5,
                // 0) gives (0, 3.5, 0) above the hotspot.
                _buildingWIPUIOrigin.transform.localPosition = UIVehicleJobAnchorRatio.Multiply(building.CurrentBounds.extents)
                                                             + UIVehicleJobAnchorOffset;
            } else {
                _buildingWIPUIOrigin.transform.SetParent(transform, false);
                // World position, e.g. centre (10, 1.5, 0), ratio (0, 1, 0), extents (2, 1.5, 2)
                // and zero offset give (10, 3, 0), the top of the bounds.
                _buildingWIPUIOrigin.transform.position = building.CurrentBounds.center
                                                        + UIBuildingJobAnchorRatio.Multiply(building.CurrentBounds.extents)
                                                        + UIBuildingJobAnchorOffset;
            }
        }

        // Rewards
        private bool IsIconRewardsDisplayed() => _pendingRewardsButton != null;
        /// <summary>
        /// Shown only when there is at least one pending reward and the shop grants the collect
        /// permission; a null list counts as empty.
        /// </summary>
        private bool CanDisplayRewards() {
            return _building != null && _building.PendingRewards != null && _building.PendingRewards.Count > 0
                && PerformanceShopGameMode.Current != null
                && PerformanceShopGameMode.Current.HasPermissions(PermissionFlags.CollectPendingRewards);
        }

        /// <summary>
        /// Toggles only on a change of state, so the button and its listener are never created
        /// twice or destroyed twice.
        /// </summary>
        private void SetIconRewardsDisplayed(bool displayed) {
            if (displayed != IsIconRewardsDisplayed()) {
                if (displayed) {
                    _pendingRewardsUIOrigin = new GameObject("RewardsUIAnchor");
                    // The anchor must be placed before AddIcon, which receives its transform.
                    ParentAndPlaceRewardsUIOrigin(_building);

                    _pendingRewardsButton = _gauthIconUI.AddIcon(LegacyUIPerfShopGauthIconMenu.PerfShopIconType.Rewards_Collectible, _pendingRewardsUIOrigin.transform);
                    _pendingRewardsButton.onClick.AddListener(OnRewardsIconPressed);

                    if (AutoCollectDelay >= 0f) {
                        StartCoroutine(AutoCollectRewardsCoroutine(AutoCollectDelay));
                    }
                } else {
                    // The listener is removed before destroying so a queued click cannot reach
                    // this object.
                    _pendingRewardsButton.onClick.RemoveListener(OnRewardsIconPressed);
                    Destroy(_pendingRewardsButton.gameObject);
                    Destroy(_pendingRewardsUIOrigin);
                    _pendingRewardsButton = null;
                    _pendingRewardsUIOrigin = null;
                }
            }
        }

        /// <summary>
        /// Re-checks after the wait because the icon may have been removed or the building released
        /// in the meantime.
        /// </summary>
        private System.Collections.IEnumerator AutoCollectRewardsCoroutine(float delay) {
            yield return new WaitForSeconds(delay);

            if (_building != null && IsIconRewardsDisplayed()) {
                OnRewardsIconPressed();
            }
        }

        /// <summary>
        /// The reward icon always uses the construction anchor values, whatever the building's
        /// phase.
        /// </summary>
        private void ParentAndPlaceRewardsUIOrigin(IBuilding building) {
            _pendingRewardsUIOrigin.transform.SetParent(transform, false);
            _pendingRewardsUIOrigin.transform.position = building.CurrentBounds.center
                                                       + UIBuildingJobAnchorRatio.Multiply(building.CurrentBounds.extents)
                                                       + UIBuildingJobAnchorOffset;
        }

        private void OnPermissionsChanged() {
            SetIconWIPDisplayed(CanDisplayWIP());
            SetIconRewardsDisplayed(CanDisplayRewards());
        }


        /// <summary>
        /// Pimping_Vehicle transitions are ignored here.
        /// </summary>
        private void OnPhaseChanged(BuildingPhase newPhase, BuildingPhase oldPhase) {
            if (newPhase != BuildingPhase.Pimping_Vehicle) {
                SetIconWIPDisplayed(CanDisplayWIP());
            }
        }

        private void OnBuildingUpdated(IBuilding refreshedBuilding, BuildingEventType eventType) {
            switch (eventType) {
                case BuildingEventType.Deleted:
                    SetIconWIPDisplayed(false);
                    break;
                case BuildingEventType.ConstructionStarted:
                    SetIconWIPDisplayed(CanDisplayWIP());
                    break;
                case BuildingEventType.GraphicsCreated:
                    if (_building != null) {
                        // Re-placing follows changed building bounds; each anchor is only moved if
                        // it currently exists.
                        if (_pendingRewardsUIOrigin != null) {
                            ParentAndPlaceRewardsUIOrigin(_building);
                        }

                        if (_buildingWIPUIOrigin != null) {
                            ParentAndPlaceWIPUIOrigin(_building);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        private void OnPendingRewardsChanged(System.Collections.Generic.List<RewardList> rewardList) {
            SetIconRewardsDisplayed(CanDisplayRewards());
        }


        /// <summary>
        /// Assumes _building is still set, which the listener's removal in OnDestroy ensures for
        /// clicks.
        /// </summary>
        private void OnRewardsIconPressed() {
            _building.CollectPendingRewards();
        }

    }
}
