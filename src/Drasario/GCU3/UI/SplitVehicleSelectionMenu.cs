/*
 * Runs a two-player split-screen vehicle pick in which each half of the screen is a
 * VehicleSelectionUI bound to one player's input and event system. Each half reports the vehicle a
 * player previews and the vehicle a player confirms, and this menu keeps that per-player state.
 * The start-race panel is shown only while both players have confirmed a vehicle. When the
 * start-race action is performed while that panel is active and this menu's context is the last
 * one, the menu stores each player's last model in GCU3GameManager. It then raises
 * VehicleSelectionFinished with the two vehicles in player order. The companion context sends each
 * player's carousel, rotation, statistics and page input to the matching half by resolving the
 * player from the event's event system.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI.Input;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor;
using Drasario.CoreUI;

using System.Collections.Generic;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Screen-level handler for both players at once: it reports itself as multiplayer, and its
    /// ResponsiblePlayerId is int.MinValue rather than a player index from 0 upward.
    /// </summary>
    public sealed class SplitVehicleSelectionMenu : IEdgeBarsMenu<SplitVehicleSelectionMenuContext>, IToggleableUI, IMultiplayerMenu
    {
        [SerializeField]
        private VehicleSelectionUI _firstPlayerRootObject;
        [SerializeField]
        private VehicleSelectionUI _secondPlayerRootObject;
        [SerializeField]
        private InputActionReference _startRaceInputActionReference;
        [SerializeField]
        private GameObject _startRacePanel;

        /// <summary>
        /// Vehicle each player has confirmed, taken from the half's VehicleSelectionChanged event.
        /// It is null until that player chooses, and null again when the choice is cleared. Both
        /// must be non-null for the start-race panel to show.
        /// </summary>
        private GCU3VehicleSaveData _firstPlayerVehicle;
        private GCU3VehicleSaveData _secondPlayerVehicle;

        /// <summary>
        /// Element each player last previewed. It marks which element carries
        /// IsFirstSelectedOverride, decides the career flag stored at race start, and tells the
        /// context whether the freeplay carousel may step.
        /// </summary>
        private VehicleSelectionDataElement _firstPlayerVehicleDataElement;
        private VehicleSelectionDataElement _secondPlayerVehicleDataElement;

        public VehicleSelectionUI FirstPlayerVehicleSelection => _firstPlayerRootObject;
        public VehicleSelectionUI SecondPlayerVehicleSelection => _secondPlayerRootObject;
        public VehicleSelectionDataElement FirstPlayerVehicleDataElement => _firstPlayerVehicleDataElement;
        public VehicleSelectionDataElement SecondPlayerVehicleDataElement => _secondPlayerVehicleDataElement;

        /// <summary>
        /// Counts FirstVehiclesSpawned notifications from the two halves. Initialize resets it to
        /// zero, and the public event fires once it reaches 2, for example player 0 then player 1.
        /// Because the test is &gt;= 2, any later notification fires the event again.
        /// </summary>
        private int _playersFirstVehicleSpawnedCount;

        public event System.Action<List<GCU3VehicleSaveData>> VehicleSelectionFinished
        {
            // Removing before adding means subscribing the same delegate twice leaves one copy, so
            // a listener runs once per invocation.
            add { _vehicleSelectionFinishedEvent -= value; _vehicleSelectionFinishedEvent += value; }
            remove { _vehicleSelectionFinishedEvent -= value; }
        }

        public event System.Action FirstVehiclesSpawned
        {
            // Same remove-then-add pattern as above, so each listener is held at most once.
            add { _firstVehiclesSpawnedEvent -= value; _firstVehiclesSpawnedEvent += value; }
            remove { _firstVehiclesSpawnedEvent -= value; }
        }

        private System.Action<List<GCU3VehicleSaveData>> _vehicleSelectionFinishedEvent;
        private System.Action _firstVehiclesSpawnedEvent;

        public bool IsMultiplayer => true;
        public int ResponsiblePlayerId => int.MinValue;

        public GCU3VehicleSaveData FirstPlayerVehicle => _firstPlayerVehicle;
        public GCU3VehicleSaveData SecondPlayerVehicle => _secondPlayerVehicle;

        /// <summary>
        /// Only indices 0 and 1 map to a half. Any other index does nothing.
        /// </summary>
        public void RefreshSelectionForPlayer(int playerIndex)
        {
            if (playerIndex == 0)
            {
                _firstPlayerRootObject.Refresh();
            }

            if (playerIndex == 1)
            {
                _secondPlayerRootObject.Refresh();
            }
        }

        /// <summary>
        /// Hands each half of the screen its player's vehicle list (player 0 on the first half,
        /// player 1 on the second), with that player's input and event system, and listens to
        /// both halves and to the start-race action until the menu is hidden.
        /// </summary>
        public void Initialize(in GameModes.Modules.ScrollableItemsData.ScrollableItemsData firstPlayerData, in GameModes.Modules.ScrollableItemsData.ScrollableItemsData secondPlayerData,
            int firstPlayerDataPageToShow = 0, int secondPlayerDataPageToShow = 0)
        {
            // Clears all per-player state so a reopened menu starts with no confirmed or previewed
            // vehicle and a spawn count of zero.
            _firstPlayerVehicle = null;
            _secondPlayerVehicle = null;
            _firstPlayerVehicleDataElement = null;
            _secondPlayerVehicleDataElement = null;
            _playersFirstVehicleSpawnedCount = 0;

            // Both players must already exist at indices 0 and 1, because GetComponent is called
            // on each returned PlayerInput without a check.
            PlayerInput firstPlayerInput = PlayerInput.GetPlayerByIndex(0);
            PlayerInput secondPlayerInput = PlayerInput.GetPlayerByIndex(1);

            // These handlers are added without first being removed. Hide is the matching removal,
            // so each Initialize is meant to be paired with one Hide.
            _firstPlayerRootObject.VehicleSelectionChanged += OnFirstVehicleSelectionChanged;
            _firstPlayerRootObject.VehicleSelectionPreviewed += OnFirstVehicleSelectionPreviewed;
            _firstPlayerRootObject.FirstVehiclesSpawned += OnPlayerFirstVehicleSpawned;
            _firstPlayerRootObject.Initialize(in firstPlayerData, firstPlayerInput.GetComponent<MultiplayerEventSystem>(), firstPlayerInput, firstPlayerDataPageToShow);

            _secondPlayerRootObject.VehicleSelectionChanged += OnSecondVehicleSelectionChanged;
            _secondPlayerRootObject.VehicleSelectionPreviewed += OnSecondVehicleSelectionPreviewed;
            _secondPlayerRootObject.FirstVehiclesSpawned += OnPlayerFirstVehicleSpawned;
            _secondPlayerRootObject.Initialize(in secondPlayerData, secondPlayerInput.GetComponent<MultiplayerEventSystem>(), secondPlayerInput, secondPlayerDataPageToShow);

            // Remove-then-add keeps a single handler across repeated Initialize calls. Enable is
            // needed for performed to be raised at all.
            _startRaceInputActionReference.action.performed -= OnStartRaceRequested;
            _startRaceInputActionReference.action.performed += OnStartRaceRequested;
            _startRaceInputActionReference.action.Enable();

            // Both vehicles were just reset to null, so this hides the start-race panel and shows
            // each half's vehicle-selected panel.
            CheckSelectionState();
        }

        /// <summary>
        /// Undoes Initialize: it drops the start-race handler and each half's three handlers, then
        /// uninitializes both halves before the base hide.
        /// </summary>
        public override void Hide()
        {
            _startRaceInputActionReference.action.performed -= OnStartRaceRequested;

            _firstPlayerRootObject.VehicleSelectionChanged -= OnFirstVehicleSelectionChanged;
            _firstPlayerRootObject.VehicleSelectionPreviewed -= OnFirstVehicleSelectionPreviewed;
            _firstPlayerRootObject.FirstVehiclesSpawned -= OnPlayerFirstVehicleSpawned;
            _firstPlayerRootObject.Uninitialize();

            _secondPlayerRootObject.VehicleSelectionChanged -= OnSecondVehicleSelectionChanged;
            _secondPlayerRootObject.VehicleSelectionPreviewed -= OnSecondVehicleSelectionPreviewed;
            _secondPlayerRootObject.FirstVehiclesSpawned -= OnPlayerFirstVehicleSpawned;
            _secondPlayerRootObject.Uninitialize();

            base.Hide();
        }

        /// <summary>
        /// After the base show, restricts the input prompt sprites under each half to that half's
        /// player (0 for the first, 1 for the second) and gives each half focus on its first
        /// selectable. The index is held in a local because SetExclusivePlayerMode takes it by in.
        /// </summary>
        public override void Show()
        {
            base.Show();

            foreach (MainDeviceInputActionSprite mainDeviceInputActionSprite in _firstPlayerRootObject.GetComponentsInChildren<MainDeviceInputActionSprite>())
            {
                int playerIndex = 0;
                mainDeviceInputActionSprite.SetExclusivePlayerMode(in playerIndex);
            }
            _firstPlayerRootObject.SelectFirstSelectable();

            foreach (MainDeviceInputActionSprite mainDeviceInputActionSprite in _secondPlayerRootObject.GetComponentsInChildren<MainDeviceInputActionSprite>())
            {
                int playerIndex = 1;
                mainDeviceInputActionSprite.SetExclusivePlayerMode(in playerIndex);
            }
            _secondPlayerRootObject.SelectFirstSelectable();
        }

        /// <summary>
        /// Player 0 uses the preview's default player id, so its rotation override is kept
        /// separately from player 1's.
        /// </summary>
        public void SetFirstPlayerNormalizedRotationSpeed(Vector3 normalizedSpeed)
        {
            _firstPlayerRootObject.VehiclePreviewHandler.SetNormalizedRotationSpeed(normalizedSpeed);
        }

        public void RemoveFirstPlayerRotationSpeedOverride()
        {
            _firstPlayerRootObject.VehiclePreviewHandler.RemoveRotationSpeedOverride();
        }

        /// <summary>
        /// Passes player id 1 so the shared preview keeps this override apart from player 0's.
        /// </summary>
        public void SetSecondPlayerNormalizedRotationSpeed(Vector3 normalizedSpeed)
        {
            _secondPlayerRootObject.VehiclePreviewHandler.SetNormalizedRotationSpeed(normalizedSpeed, 1);
        }

        public void RemoveSecondPlayerRotationSpeedOverride()
        {
            _secondPlayerRootObject.VehiclePreviewHandler.RemoveRotationSpeedOverride(1);
        }

        /// <summary>
        /// The menu's own first selectable is player 0's, because the second half selects its own
        /// in Show.
        /// </summary>
        public override GameObject GetFirstSelectable()
        {
            return _firstPlayerRootObject.GetFirstSelectable();
        }

        /// <summary>
        /// Toggles the start-race panel against each half's vehicle-selected panel. For example, if
        /// player 0 has confirmed but player 1 has not, the start panel is off and both selected
        /// panels stay on. Once both have confirmed, the start panel turns on and both selected
        /// panels turn off.
        /// </summary>
        private void CheckSelectionState()
        {
            if (_firstPlayerVehicle != null && _secondPlayerVehicle != null)
            {
                _startRacePanel.SetActive(true);
                _firstPlayerRootObject.SetVehicleSelectedPanelVisibility(false);
                _secondPlayerRootObject.SetVehicleSelectedPanelVisibility(false);
            }
            else
            {
                _startRacePanel.SetActive(false);
                _firstPlayerRootObject.SetVehicleSelectedPanelVisibility(true);
                _secondPlayerRootObject.SetVehicleSelectedPanelVisibility(true);
            }
        }

        private void StartRace()
        {
            // List order matches player index: element 0 is the first player's vehicle and element
            // 1 the second's.
            List<GCU3VehicleSaveData> vehiclesToUse = new List<GCU3VehicleSaveData> { _firstPlayerVehicle, _secondPlayerVehicle };

            // The last-selected models are written before listeners run, so a listener sees the
            // updated values.
            UpdateLastSelectedVehicleModel();

            _vehicleSelectionFinishedEvent?.Invoke(vehiclesToUse);
        }

        /// <summary>
        /// For players 0 and 1, creates the entry if missing, then stores the confirmed model's
        /// unique id and whether it came from a career list. This dereferences both confirmed
        /// vehicles, which are non-null on its only path because the start panel shows only when
        /// both are set.
        /// </summary>
        private void UpdateLastSelectedVehicleModel()
        {
            if (!GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex.ContainsKey(0))
            {
                GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex[0] = new LastVehicleSelectedData();
            }

            // Any element that is not a FreeplayVehicleSelectionDataElement counts as career,
            // including a null element, since "null is not T" is true.
            bool isCareerVehicle = _firstPlayerVehicleDataElement is not FreeplayVehicleSelectionDataElement;
            GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex[0].VehicleModelUid = _firstPlayerVehicle.ModelDescUniqueID;
            GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex[0].IsCareerVehicle = isCareerVehicle;

            if (!GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex.ContainsKey(1))
            {
                GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex[1] = new LastVehicleSelectedData();
            }

            isCareerVehicle = _secondPlayerVehicleDataElement is not FreeplayVehicleSelectionDataElement;
            GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex[1].VehicleModelUid = _secondPlayerVehicle.ModelDescUniqueID;
            GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex[1].IsCareerVehicle = isCareerVehicle;
        }

        private void OnFirstVehicleSelectionChanged(VehicleSelectionDataElement vehicleSelectionDataElement)
        {
            // A null element clears this player's confirmed vehicle, which hides the start panel
            // again on the next check.
            _firstPlayerVehicle = vehicleSelectionDataElement?.VehicleSaveData;
            CheckSelectionState();
        }

        private void OnSecondVehicleSelectionChanged(VehicleSelectionDataElement vehicleSelectionDataElement)
        {
            _secondPlayerVehicle = vehicleSelectionDataElement?.VehicleSaveData;
            CheckSelectionState();
        }

        /// <summary>
        /// Moves IsFirstSelectedOverride from the previously previewed element to the new one, so
        /// at most one element per player holds it through this menu. The new element is
        /// dereferenced, so it must be non-null.
        /// </summary>
        private void OnFirstVehicleSelectionPreviewed(VehicleSelectionDataElement element)
        {
            if (_firstPlayerVehicleDataElement != null)
            {
                _firstPlayerVehicleDataElement.IsFirstSelectedOverride = false;
            }

            _firstPlayerVehicleDataElement = element;
            _firstPlayerVehicleDataElement.IsFirstSelectedOverride = true;
        }

        /// <summary>
        /// Same as player 0's preview handler, applied to the second half.
        /// </summary>
        private void OnSecondVehicleSelectionPreviewed(VehicleSelectionDataElement element)
        {
            if (_secondPlayerVehicleDataElement != null)
            {
                _secondPlayerVehicleDataElement.IsFirstSelectedOverride = false;
            }

            _secondPlayerVehicleDataElement = element;
            _secondPlayerVehicleDataElement.IsFirstSelectedOverride = true;
        }

        /// <summary>
        /// Both halves share this handler, so the count reaches 2 after one spawn notification from
        /// each half.
        /// </summary>
        private void OnPlayerFirstVehicleSpawned()
        {
            _playersFirstVehicleSpawnedCount++;
            if (_playersFirstVehicleSpawnedCount >= 2)
            {
                _firstVehiclesSpawnedEvent?.Invoke();
            }
        }

        /// <summary>
        /// Starts the race only when the start panel is active in the hierarchy, which needs both
        /// vehicles confirmed and the menu visible, and only when this menu's context is last in
        /// the MenuContextManager. Input arriving while another context is on top is ignored.
        /// </summary>
        private void OnStartRaceRequested(InputAction.CallbackContext context)
        {
            bool isLastContext = MenuContextManager.Instance.IsLastContext(MenuContext);
            if (_startRacePanel.activeInHierarchy)
            {
                if (isLastContext)
                {
                    StartRace();
                }
            }
        }
    }

    /// <summary>
    /// Menu context that turns player-tagged UI events into per-half actions on the menu. Back and
    /// back-menu are turned off and cancel does nothing.
    /// </summary>
    public sealed class SplitVehicleSelectionMenuContext : MultiplayerMenuContext
    {
        /// <summary>
        /// Latches that let a held left or right step the carousel only once per press. They are
        /// cleared on move stop and when the menu regains focus.
        /// </summary>
        private bool _hasUsedPrimaryMovePlayer1;
        private bool _hasUsedPrimaryMovePlayer2;

        public SplitVehicleSelectionMenuContext(
            SplitVehicleSelectionMenu handler,
            MenuContext ownerContext = null) 
            : base(handler, ownerContext)
        {
            IsUsingBack = false;
            IsUsingBackMenu = false;
            IsUsingAlternativeAxisLeft = true;
            IsUsingAlternativeAxisRight = true;
            IsUsingAlternativeMenu2 = true;
            IsUsingPrimaryMove = true;
            IsUsingSecondaryMove = true;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
        }

        public override void OnMenuHasFocus(MenuContextFocusInfos focusInfos = null)
        {
            base.OnMenuHasFocus(focusInfos);

            // Avoids scrolling when activating a transition
            _hasUsedPrimaryMovePlayer1 = false;
            _hasUsedPrimaryMovePlayer2 = false;
        }

        /// <summary>
        /// Ignores a latched player and any non-horizontal move. Left steps to the previous vehicle
        /// and right steps to the next. The latch is set even when the step is refused, so holding
        /// right on a confirmed vehicle still needs a release before the next step. Players 2 and 3
        /// are never latched, and the select methods ignore them.
        /// </summary>
        protected override void _OnPrimaryMove(AxisEventData eventData)
        {
            base._OnPrimaryMove(eventData);

            int playerId = GetPlayerId(eventData);

            if ((playerId == 0 && _hasUsedPrimaryMovePlayer1) ||
                (playerId == 1 && _hasUsedPrimaryMovePlayer2)) return;

            if (eventData.moveDir != MoveDirection.Left && eventData.moveDir != MoveDirection.Right) return;
            if (eventData.moveDir == MoveDirection.Left)
            {
                SelectPreviousPlayerVehicleSaveDataForPlayerIndex(playerId);
            }
            else if (eventData.moveDir == MoveDirection.Right)
            {
                SelectNextPlayerVehicleSaveDataForPlayerIndex(playerId);
            }

            if (playerId == 0)
            {
                _hasUsedPrimaryMovePlayer1 = true;
            }
            else if (playerId == 1)
            {
                _hasUsedPrimaryMovePlayer2 = true;
            }
        }

        protected override void _OnPrimaryMoveStop(AxisEventData eventData)
        {
            base._OnPrimaryMoveStop(eventData);
            int playerId = GetPlayerId(eventData);

            if (playerId == 0)
            {
                _hasUsedPrimaryMovePlayer1 = false;
            }
            if (playerId == 1)
            {
                _hasUsedPrimaryMovePlayer2 = false;
            }
        }

        /// <summary>
        /// The stick's horizontal value becomes a yaw speed with its sign flipped. For example,
        /// moveVector.x = 0.5 gives (0, -0.5, 0) for that player's preview.
        /// </summary>
        protected override void _OnSecondaryMove(AxisEventData eventData)
        {
            base._OnSecondaryMove(eventData);
            // Unlike other examples, here the moveVector is preserved.
            // We can then use the direction of the movement to rotate the vehicle directly
            // instead of going into a binary state.
            int playerId = GetPlayerId(eventData);

            SplitVehicleSelectionMenu splitMenu = Handler as SplitVehicleSelectionMenu;
            if (playerId == 0)
            {
                splitMenu.SetFirstPlayerNormalizedRotationSpeed(new Vector3(0.0f, -eventData.moveVector.x, 0.0f));
            }
            if (playerId == 1)
            {
                splitMenu.SetSecondPlayerNormalizedRotationSpeed(new Vector3(0.0f, -eventData.moveVector.x, 0.0f));
            }
        }

        /// <summary>
        /// Releasing the stick removes that player's override, so the preview goes back to the
        /// speed it uses when no override is set.
        /// </summary>
        protected override void _OnSecondaryMoveStop(AxisEventData eventData)
        {
            base._OnSecondaryMoveStop(eventData);
            int playerId = GetPlayerId(eventData);

            SplitVehicleSelectionMenu splitMenu = Handler as SplitVehicleSelectionMenu;
            if (playerId == 0)
            {
                splitMenu.RemoveFirstPlayerRotationSpeedOverride();
            }
            if (playerId == 1)
            {
                splitMenu.RemoveSecondPlayerRotationSpeedOverride();
            }
        }

        /// <summary>
        /// Cycles the statistics panel only on the half that belongs to the player who pressed.
        /// </summary>
        protected override void _OnAlternativeMenu2(BaseEventData eventData)
        {
            base._OnAlternativeMenu2(eventData);
            int playerId = GetPlayerId(eventData);

            SplitVehicleSelectionMenu splitMenu = Handler as SplitVehicleSelectionMenu;
            if (playerId == 0)
            {
                splitMenu.FirstPlayerVehicleSelection.CycleStatisticsPanel();
            }
            if (playerId == 1)
            {
                splitMenu.SecondPlayerVehicleSelection.CycleStatisticsPanel();
            }
        }

        /// <summary>
        /// Asks the pressing player's half to move to the previous page. The half decides whether a
        /// previous page exists.
        /// </summary>
        protected override void _OnAlternativeAxisLeft(BaseEventData eventData)
        {
            base._OnAlternativeAxisLeft(eventData);
            int playerId = GetPlayerId(eventData);

            SplitVehicleSelectionMenu splitMenu = Handler as SplitVehicleSelectionMenu;
            if (playerId == 0)
            {
                splitMenu.FirstPlayerVehicleSelection.TrySelectPreviousPage();
            }
            if (playerId == 1)
            {
                splitMenu.SecondPlayerVehicleSelection.TrySelectPreviousPage();
            }
        }

        /// <summary>
        /// Mirror of the previous-page handler, moving forward one page.
        /// </summary>
        protected override void _OnAlternativeAxisRight(BaseEventData eventData)
        {
            base._OnAlternativeAxisRight(eventData);
            int playerId = GetPlayerId(eventData);

            SplitVehicleSelectionMenu splitMenu = Handler as SplitVehicleSelectionMenu;

            if (playerId == 0)
            {
                splitMenu.FirstPlayerVehicleSelection.TrySelectNextPage();
            }
            if (playerId == 1)
            {
                splitMenu.SecondPlayerVehicleSelection.TrySelectNextPage();
            }
        }

        /// <summary>
        /// Steps the freeplay carousel forward only for a player who has not confirmed a vehicle
        /// and whose previewed element is a freeplay element showing carousel icons, then refreshes
        /// that half. For example, once player 1 has confirmed, right on player 1's stick does
        /// nothing until the choice is cleared.
        /// </summary>
        private void SelectNextPlayerVehicleSaveDataForPlayerIndex(int playerIndex)
        {
            SplitVehicleSelectionMenu splitMenu = Handler as SplitVehicleSelectionMenu;
            if (playerIndex == 0)
            {
                if (splitMenu.FirstPlayerVehicle != null)
                {
                    return;
                }

                if (splitMenu.FirstPlayerVehicleDataElement is not FreeplayVehicleSelectionDataElement freeplayOption || !freeplayOption.ShowCarouselIcons)
                {
                    return;
                }

                freeplayOption.SelectNextVehicleSaveData();
                splitMenu.RefreshSelectionForPlayer(playerIndex);
            }

            if (playerIndex == 1)
            {
                if (splitMenu.SecondPlayerVehicle != null)
                {
                    return;
                }

                if (splitMenu.SecondPlayerVehicleDataElement is not FreeplayVehicleSelectionDataElement freeplayOption || !freeplayOption.ShowCarouselIcons)
                {
                    return;
                }

                freeplayOption.SelectNextVehicleSaveData();
                splitMenu.RefreshSelectionForPlayer(playerIndex);
            }
        }


        /// <summary>
        /// Backward counterpart of the forward step, with the same two guards: no confirmed
        /// vehicle, and a freeplay element with carousel icons shown.
        /// </summary>
        private void SelectPreviousPlayerVehicleSaveDataForPlayerIndex(int playerIndex)
        {
            SplitVehicleSelectionMenu splitMenu = Handler as SplitVehicleSelectionMenu;
            if (playerIndex == 0)
            {
                if (splitMenu.FirstPlayerVehicle != null)
                {
                    return;
                }

                if (splitMenu.FirstPlayerVehicleDataElement is not FreeplayVehicleSelectionDataElement freeplayOption || !freeplayOption.ShowCarouselIcons)
                {
                    return;
                }

                freeplayOption.SelectPreviousVehicleSaveData();
                splitMenu.RefreshSelectionForPlayer(playerIndex);
            }

            if (playerIndex == 1)
            {
                if (splitMenu.SecondPlayerVehicle != null)
                {
                    return;
                }

                if (splitMenu.SecondPlayerVehicleDataElement is not FreeplayVehicleSelectionDataElement freeplayOption || !freeplayOption.ShowCarouselIcons)
                {
                    return;
                }

                freeplayOption.SelectPreviousVehicleSaveData();
                splitMenu.RefreshSelectionForPlayer(playerIndex);
            }

        }

        /// <summary>
        /// Resolves the player by taking the EventSystem on the current input module's GameObject
        /// and comparing it by reference with the MultiplayerEventSystem of each PlayerInput at
        /// indices 0 to 3. Unmatched or missing cases log an error and fall back to 0, so the input
        /// then acts on the first player's half.
        /// </summary>
        private int GetPlayerId(BaseEventData baseEventData)
        {
            EventSystem eventSystem = baseEventData.currentInputModule.GetComponent<EventSystem>();

            if(eventSystem == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Current multiplayer event system is null !", null);
                return 0;
            }

            // Only the first four player slots are searched, and empty slots are skipped.
            for (int i = 0; i < 4; i++)
            {
                PlayerInput tempPlayer = PlayerInput.GetPlayerByIndex(i);
                if (tempPlayer == null)
                {
                    continue;
                }

                if(tempPlayer.GetComponent<MultiplayerEventSystem>() == eventSystem)
                {
                    return i;
                }
            }

            IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Could not retrieve player id.", null);
            return 0;
        }
    }
}
