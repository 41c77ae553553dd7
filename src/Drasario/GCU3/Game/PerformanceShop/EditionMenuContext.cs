/*
 * Handles input for the edition menu. Stick and pointer input move, rotate and zoom the free-roam
 * club camera. Page input jumps between buildings. The alternative-menu input opens building
 * selection, and submit or a left click starts placement of the aimed building. When pushed, it
 * subscribes to the camera cursor's selection updates. Each change of the aimed building becomes a
 * set of CursorSelectionFlags that is handed to EditionMenu, followed by a help bar refresh.
 * Cancel pops the edition sequence and hides the menu. OnRemove drops the cursor subscription and
 * the cached selection.
 */
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;

using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class EditionMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        /// <summary>
        /// This is the building under the cursor at the last update. It is compared by reference in
        /// OnCursorUpdateSelection to detect changes.
        /// </summary>
        private IBuilding _selectedBuilding = null;
        private ICursor _cursorNavigator = null;

        /// <summary>
        /// The virtual mouse is never shown in this context; the camera cursor does the aiming.
        /// </summary>
        public bool IsMouseDisplayed => false;

        #region Ctor
        public EditionMenuContext(BaseUIHandler handler, MenuContext ownerContext = null)
            : base(handler, ownerContext, ActionFlags.Input | ActionFlags.EnterExit)
        {
            IsUsingAlternativeMenu = true;
            IsUsingBack = true;
            IsUsingCursorNavigation = true;
            IsUsingPrimaryMove = true;
            IsUsingSecondaryMove = true;
            IsUsingSubmit = true;
            IsUsingTab = true;
            EnableUIOnlyWhenFocused = true;
            IsUsingSubmitHoldReady = true;
            IsUsingZoomAxis = true;

            IsUsingPointerClick = true;
            IsUsingPointerDrag = true;

            // Page input is turned off here, so the page overrides below only do something if that
            // setting is changed elsewhere.
            IsUsingPage = false;
        }
        #endregion

        #region Methods
        protected override void _OnSubmit(BaseEventData eventData)
        {
            // The event is consumed only when a placement sequence was actually pushed, so
            // unhandled submits still reach other handlers.
            if (TrySelectBuilding())
            {
                eventData.Use();
            }
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            if (Handler is EditionMenu editionMenu)
            {
                // The sequence pop is requested before the menu hides, and both happen before the
                // base cancel handling.
                editionMenu.RequestPopSequence();
                editionMenu.Hide();
            }
            base._OnCancel(eventData);
        }

        public override void OnContextPushed()
        {
            base.OnContextPushed();

            // The cursor is taken from the free-roam camera and subscribed to once. Later pushes
            // reuse it until OnRemove clears it.
            if (!_cursorNavigator)
            {
                PerformanceShopGameMode gameMode = PerformanceShopGameMode.Current;
                ClubCamera clubCamera = gameMode.CameraFreeRoam;
                _cursorNavigator = clubCamera.Cursor;
                _cursorNavigator.MustUpdateSelection += OnCursorUpdateSelection;
            }

            // Runs a selection pass right away so the flags and help bar match what is aimed now.
            // If the aimed building equals the cached one, the pass changes nothing.
            OnCursorUpdateSelection();
        }

        public override void OnRemove()
        {
            base.OnRemove();
            if (_cursorNavigator)
            {
                _cursorNavigator.MustUpdateSelection -= OnCursorUpdateSelection;
            }

            // Clearing both fields means the next push subscribes again, and any aimed building
            // then counts as a new selection.
            _cursorNavigator = null;
            _selectedBuilding = null;
        }

        public override void _OnPageNext(BaseEventData eventData)
        {
            base._OnPageNext(eventData);

            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopQuickNavModule performanceShopQuickNavModule))
            {
                // Quick navigation is optional. Without the module the page input only reaches the
                // base handler.
                performanceShopQuickNavModule.NavToNextBuilding();
            }
        }

        public override void _OnPagePrevious(BaseEventData eventData)
        {
            base._OnPagePrevious(eventData);

            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopQuickNavModule performanceShopQuickNavModule))
            {
                performanceShopQuickNavModule.NavToPreviousBuilding();
            }
        }

        protected override void _OnAlternativeMenu(BaseEventData eventData)
        {
            base._OnAlternativeMenu(eventData);

            if (Handler is EditionMenu editionMenu)
            {
                editionMenu.EnterBuildingSelection();
            }
        }

        #region On Axis Events
        protected override void _OnPrimaryMove(AxisEventData eventData)
        {
            base._OnPrimaryMove(eventData);
            // The stick's move vector pans the camera directly. With no free-roam camera, nothing
            // happens.
            UpdateCameraFreeRoamMove(eventData.moveVector);
        }

        protected override void _OnSecondaryMove(AxisEventData eventData)
        {
            base._OnPrimaryMove(eventData);
            // Here the camera comes from the shared helper, while primary move and drag read
            // PerformanceShopGameMode.Current.CameraFreeRoam.
            ClubCamera clubCamera = CameraFreeRoamHelpers.GetCurrentGameModeCameraFreeRoam();
            if (clubCamera != null)
            {
                clubCamera.Rotate(eventData.moveVector);
            }
        }

        protected override void _OnZoom(AxisEventData eventData)
        {
            base._OnZoom(eventData);
            ClubCamera clubCamera = CameraFreeRoamHelpers.GetCurrentGameModeCameraFreeRoam();
            if (clubCamera != null)
            {
                // Only the vertical component of the zoom axis is used, as a change of camera
                // altitude.
                clubCamera.UpdateAltitude(eventData.moveVector.y);
            }
        }
        #endregion On Axis Events

        #region On Pointer Events

        protected override void _OnPointerClick(PointerEventData eventData)
        {
            // Only the left button selects. Other buttons fall through without consuming the
            // event.
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                if (TrySelectBuilding())
                {
                    eventData.Use();
                }
            }
        }

        protected override void _OnDrag(PointerEventData eventData)
        {
            base._OnDrag(eventData);
            ClubCamera clubCamera = PerformanceShopGameMode.Current.CameraFreeRoam;
            if (clubCamera == null)
            {
                return;
            }
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                // The drag delta is negated, so for example a drag of (10, 0) passes (-10, 0) to
                // the camera. Left drag pans and right drag rotates.
                clubCamera.PointerMove(-eventData.delta);
            }

            if (eventData.button == PointerEventData.InputButton.Right)
            {
                clubCamera.PointerRotate(-eventData.delta);
            }
        }
        #endregion On Pointer Events

        /// <summary>
        /// This returns true only for an aimed building that CanBeMoved allows. The placement
        /// sequence is prepared with that building before it is pushed on top of the current
        /// sequence.
        /// </summary>
        private bool TrySelectBuilding()
        {
            if (!_selectedBuilding)
            {
                return false;
            }

            if (_selectedBuilding.CanBeMoved())
            {
                // buildingCategory is read here but not used in this method.
                BuildingCategory buildingCategory = _selectedBuilding.ProfileBlueprint.Category;

                BuildingPlacementSequence buildingPlacementSequence = PerformanceShopGameMode.Current.GetSequence<BuildingPlacementSequence>();
                buildingPlacementSequence.InitBeforeStart(_selectedBuilding);
                
                PerformanceShopGameMode.Current.Sequencer.PushSequence(buildingPlacementSequence);
                return true;
            }
            return false;
        }

        private void OnCursorUpdateSelection()
        {
            // The handler is assumed to be an EditionMenu. The flag and refresh calls below
            // dereference it without a check.
            EditionMenu editionMenu = Handler as EditionMenu;
            
            IBuilding selectedBuilding = CursorNavigatorHelper.GetCursorAimedBuilding(_cursorNavigator);

            CursorSelectionFlags cursorSelectionFlags = CursorSelectionFlags.None;

            bool hasSelectionChanged = selectedBuilding != _selectedBuilding;
            // Nothing is recomputed while the same building stays aimed, so the flags and help bar
            // change only on transitions.
            if (!hasSelectionChanged)
            {
                return;
            }
            _selectedBuilding = selectedBuilding;
            
            if (_selectedBuilding && editionMenu.Enabled)
            {
                // The sound plays only when a building becomes aimed while the menu is enabled,
                // not when the cursor leaves all buildings.
                UISoundManagerFMOD.Instance.PlayUIAction(global::Drasario.Core.Audio.UISoundAction.Randomize);
            }

            bool isAimingBuilding = _selectedBuilding != null;
            if (!isAimingBuilding)
            {
                // With nothing aimed, the flags become None, which adds no lift entry to the help
                // bar.
                editionMenu.SetCursorSelectionFlags(cursorSelectionFlags);
                editionMenu.RefreshUI();
                return;
            }
            
            // A car dock with a docked actor counts as a vehicle. An empty dock counts as a plain
            // building. For example, an occupied dock that can be moved yields Vehicle|CanBeMoved.
            if (_selectedBuilding is BuildingCarDock buildingCarDock && buildingCarDock.DockedActor)
            {
                cursorSelectionFlags |= CursorSelectionFlags.Vehicle;
            }
            else
            {
                cursorSelectionFlags |= CursorSelectionFlags.Building;
            }

            bool canBeDisassembled = _selectedBuilding.CanBeDisassembled();
            if (canBeDisassembled)
            {
                cursorSelectionFlags |= CursorSelectionFlags.CanBeDisassembled;
            }

            bool canBeMoved = _selectedBuilding.CanBeMoved();
            if (canBeMoved)
            {
                cursorSelectionFlags |= CursorSelectionFlags.CanBeMoved;
            }
            
            editionMenu.SetCursorSelectionFlags(cursorSelectionFlags);
            editionMenu.RefreshUI();
        }

        /// <summary>
        /// The move is applied only when the game mode has a free-roam camera.
        /// </summary>
        private void UpdateCameraFreeRoamMove(Vector2 moveVector)
        {
            ClubCamera clubCamera = PerformanceShopGameMode.Current.CameraFreeRoam;

            if (clubCamera != null)
            {
                clubCamera.Move(moveVector);
            }
        }
        #endregion Methods
    }
}
