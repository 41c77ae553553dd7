/*
 * Manages a clickable icon for the parent PerformanceEngineer, driven by the building-selection
 * sequence and the selected building's phase changes. Each selection or phase change goes through
 * RefreshIconDisplay, which picks an icon type. SetIconDisplayed then creates or destroys the
 * button, with type Count meaning no icon. Pressing the button either drops the engineer on the
 * selected building or hands it to the game mode, depending on input device.
 */
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Game.Camera;
using Drasario.UI.PerformanceShop;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// This component puts an icon attached to an engineer above a building
    /// </summary>
    public sealed class EngineerUI : MonoBehaviour
    {
        private PerformanceEngineer _engineer = null;
        private LegacyUIPerfShopGauthIconMenu _gauthIconUI = null;
        private TMPButton _engineerIcon = null;
        private IBuilding _currentlySelected = null;

        /// <summary>
        /// The engineer displayed by the UI
        /// </summary>
        [HideInInspector]
        public PerformanceEngineer Engineer => _engineer;

        /// <summary>
        /// The button UI for the engineer
        /// </summary>
        [HideInInspector]
        public TMPButton EngineerButton => _engineerIcon;

        private void Start()
        {
            // Current is used here without a null check, so this component must start while a
            // performance shop mode is current.
            var performanceShop = PerformanceShopGameMode.Current;
            _engineer = GetComponentInParent<PerformanceEngineer>();

            _gauthIconUI = performanceShop.LegacyPerformanceShopMenu;

            // Building selection
            var buildingSelected = performanceShop.GetSequence<BuildingSelectedSequence>();
            buildingSelected.SelectionChanged += OnBuildingSelectionChanged;
            // A subscriber added after the sequence began would miss the selection already made,
            // so the current one is replayed.
            if (buildingSelected.SequenceRunning)
            {
                OnBuildingSelectionChanged(buildingSelected.Selected, buildingSelected.Selected.CurrentSelectionData);
            }
        }

        /// <summary>
        /// Setting type Count destroys any displayed button before the subscriptions are dropped.
        /// The game mode can already be gone at teardown, hence its null check.
        /// </summary>
        private void OnDestroy()
        {
            // Remove Icon UI
            SetIconDisplayed(LegacyUIPerfShopGauthIconMenu.PerfShopIconType.Count);

            // Unsubscribe
            if (PerformanceShopGameMode.Current != null)
                PerformanceShopGameMode.Current.GetSequence<BuildingSelectedSequence>().SelectionChanged -=
                    OnBuildingSelectionChanged;
            if (_currentlySelected != null)
                _currentlySelected.PhaseChanged -= OnBuildingPhaseChanged;

            if (_engineerIcon != null)
            {
                _engineerIcon.onClick.RemoveListener(OnIconPressed);
                _engineer = null;
            }

            // Cleaning references
            _currentlySelected = null;
            _gauthIconUI = null;
        }

        private bool BuildingCanEmployEngineers(IBuilding building)
        {
            return false;
        }

        private void RefreshIconDisplay()
        {
            // Count means no icon. The conditions below consider an icon only for a building in
            // contextual selection mode and idle phase, with a movable engineer.
            LegacyUIPerfShopGauthIconMenu.PerfShopIconType iconToDisplay =
                LegacyUIPerfShopGauthIconMenu.PerfShopIconType.Count;
            if (_currentlySelected != null &&
                _currentlySelected.CurrentSelectionMode == IBuilding.IBuildingSelectionMode.Contextual &&
                _engineer.CanBeMoved() &&
                _currentlySelected.ProfilePhase == BuildingPhase.Idle)
            {
                var selectedBuildingCategory = _currentlySelected.ProfileBlueprint.Category;
            }

            SetIconDisplayed(iconToDisplay);
        }

        private void SetIconDisplayed(LegacyUIPerfShopGauthIconMenu.PerfShopIconType iconToDisplay)
        {
            // An unchanged type does nothing, so repeated refreshes don't recreate the button.
            // Otherwise the old button's GameObject is destroyed if one was shown, and a new one
            // is added under this transform with the click handler.
            if (iconToDisplay != _currentlyDisplayedIcon)
            {
                if (_currentlyDisplayedIcon !=
                    LegacyUIPerfShopGauthIconMenu.PerfShopIconType
                        .Count)
                {
                    Destroy(_engineerIcon.gameObject);
                    _engineerIcon = null;
                }

                _currentlyDisplayedIcon = iconToDisplay;
                if (_currentlyDisplayedIcon != LegacyUIPerfShopGauthIconMenu.PerfShopIconType.Count)
                {
                    _engineerIcon = _gauthIconUI.AddIcon(_currentlyDisplayedIcon, transform);
                    _engineerIcon.onClick.AddListener(OnIconPressed);
                }
            }
        }

        /// <summary>
        /// Projects a world point to screen pixels; when it falls outside the screen, pulls it
        /// along the line from the centre onto the edge and sets iconRotation toward it. Signs come
        /// from the camera-relative direction, so mirrored points behind the camera still land on
        /// the correct side. Example on 1920×1080: centre (960,540), projected (2880,540) gives dx
        /// 1920 &gt; 960, ratio 0.5, result (1920,540), rotation -90. iconRotation is left
        /// untouched when no clamp occurs.
        /// </summary>
        private Vector3 WorldToScreen(Vector3 worldPosition, ref float iconRotation)
        {
            var uiCam = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.MainCamera;
            var camRelativeDir = worldPosition - uiCam.transform.position;

            var screenPosition = uiCam.WorldToScreenPoint(worldPosition);
            var screenCenter = 0.5f * new Vector3(Screen.width, Screen.height, 0f);
            var screenClampThreshold = screenCenter;
            var screenClampDelta = screenPosition - screenClampThreshold;

            Vector3 clampedToScreen = screenPosition;
            bool clampedToScreenResult = false;
            float clampRatio = 1.0f;

            if (Mathf.Abs(screenClampDelta.x) > Mathf.Floor(screenClampThreshold.x))
            {
                clampedToScreenResult = true;
                screenClampDelta.x = Mathf.Abs(screenClampDelta.x) *
                                     Mathf.Sign(Vector3.Dot(camRelativeDir, uiCam.transform.right));
                clampRatio = Mathf.Abs(screenClampThreshold.x / screenClampDelta.x);
            }

            if (Mathf.Abs(screenClampDelta.y) > Mathf.Floor(screenClampThreshold.y))
            {
                clampedToScreenResult = true;
                screenClampDelta.y = Mathf.Abs(screenClampDelta.y) *
                                     Mathf.Sign(Vector3.Dot(camRelativeDir, uiCam.transform.up));
                // Taking the smaller ratio keeps the point within both the horizontal and vertical
                // bounds.
                clampRatio = Mathf.Min(Mathf.Abs(screenClampThreshold.y / screenClampDelta.y), clampRatio);
            }

            if (clampedToScreenResult)
            {
                clampedToScreen = screenCenter + screenClampDelta * clampRatio;
                iconRotation = Vector3.Angle(Vector3.up, screenCenter - clampedToScreen) *
                               Mathf.Sign(screenCenter.x - clampedToScreen.x);
            }

            return clampedToScreen;
        }

        private void OnBuildingSelectionChanged(IBuilding selected, SelectedSequenceData selectionData)
        {
            // Only the selected building's PhaseChanged is observed: the old subscription is
            // dropped before the new one is added. The refresh below runs even when the building
            // is unchanged.
            if (selected != _currentlySelected)
            {
                if (_currentlySelected != null) // Unsubscribe from previous building
                {
                    _currentlySelected.PhaseChanged -= OnBuildingPhaseChanged;
                    _currentlySelected = null;
                }

                if (selected != null) // Subscribe to newly selected building
                {
                    _currentlySelected = selected;
                    _currentlySelected.PhaseChanged += OnBuildingPhaseChanged;
                }
            }

            RefreshIconDisplay();
        }

        private void OnBuildingPhaseChanged(BuildingPhase newPhase, BuildingPhase oldPhase)
        {
            RefreshIconDisplay();
        }

        private void OnBuildingSelectedWorkerAdded()
        {
            RefreshIconDisplay();
        }

        private void OnIconPressed()
        {
            // With a main input device the engineer goes straight to the selected building, which
            // must be set. Otherwise the game mode handles the press.
            if (InputManager.Instance.HasMainDevice)
            {
                _currentlySelected.OnEngineerDropped(_engineer);
            }
            else
            {
                PerformanceShopGameMode.Current.EngineerIconPressed(_engineer);
            }
        }


        /// <summary>
        /// Starting at Count means no button exists yet, which SetIconDisplayed relies on before
        /// destroying one.
        /// </summary>
        private LegacyUIPerfShopGauthIconMenu.PerfShopIconType _currentlyDisplayedIcon =
            LegacyUIPerfShopGauthIconMenu.PerfShopIconType.Count;
    }
}
