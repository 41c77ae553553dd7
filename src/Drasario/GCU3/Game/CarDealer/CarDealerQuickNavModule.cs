/*
 * Lets the player step through the car dealer stations of the current room and move between rooms.
 * OnGameModeStart finds the running mode's cursor selection module and camera handler, builds one
 * remembered station index per room from the mode settings, and subscribes to cursor selections so
 * that a station picked with the cursor becomes the current one. NavToNextStation and
 * NavToPreviousStation move that index with wraparound, skip stations with no docked actor, and
 * raise CarDealerStationUpdated. GoToNextRoom switches camera while a fade covers the screen.
 * Every navigation call needs OnGameModeStart to have run, because the index list and the settings
 * are filled there.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cinemachine;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Game;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.CarDealer;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.CarDealer
{
    public sealed class CarDealerQuickNavModule : IGameModeModule
    {
        #region EVENTS

        /// <summary>
        /// Removing the handler before adding it keeps a delegate from being subscribed twice, so a
        /// handler added two times is still invoked once per station change.
        /// </summary>
        public event Action<CarDealerStation> CarDealerStationUpdated
        {
            add
            {
                _carDealerStationUpdatedEvent -= value;
                _carDealerStationUpdatedEvent += value;
            }
            remove => _carDealerStationUpdatedEvent -= value;
        }

        /// <summary>
        /// Same single-subscription rule as CarDealerStationUpdated; raised only after a cursor
        /// selection has updated the current station index.
        /// </summary>
        public event Action BuildingSelectionUpdated
        {
            add
            {
                _buildingSelectionUpdate -= value;
                _buildingSelectionUpdate += value;
            }
            remove => _buildingSelectionUpdate -= value;
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Remembered station index of the room in _roomIndex; it can be -1 after UpdateIndex
        /// receives a station that is not in that room's list.
        /// </summary>
        public int CurrentStationIndex => _stationIndexByRoom[_roomIndex];

        #endregion

        #region CLASSES

        #endregion

        #region METHODS

        /// <summary>
        /// Only half of the room cross-fade is kept, because GoToNextRoom spends one half on
        /// registering its fader request and the other half on unregistering it; a cross-fade of
        /// 0.5 gives 0.25 per half.
        /// </summary>
        public CarDealerQuickNavModule(IGameMode gameMode, CarDealerQuickNavModuleParameters parameters) : base(gameMode)
        {
            _navDurationBetweenBuildings = parameters.NavDurationBetweenBuildings;
            _roomsNavHalfFadeDuration = parameters.RoomsNavCrossFadeDuration * 0.5f;
        }

        /// <summary>
        /// Each step has a null check, so teardown also runs after an OnGameModeStart that returned
        /// early.
        /// </summary>
        public override void Delete()
        {
            if (_cursorSelectionModule != null)
            {
                _cursorSelectionModule.OnTargetSelected -= OnCursorSelectionUpdated;
                _cursorSelectionModule = null;
            }

            if (_stationIndexByRoom != null)
            {
                _stationIndexByRoom.Clear();
                _stationIndexByRoom = null;
            }

            _cameraHandler = null;
            _carDealerGameModeSettings = null;

            base.Delete();
        }

        /// <summary>
        /// Only unsubscribes and keeps the module reference; the next OnGameModeStart looks the
        /// module up again and resubscribes.
        /// </summary>
        public override void OnGameModeStop()
        {
            if (_cursorSelectionModule != null)
            {
                _cursorSelectionModule.OnTargetSelected -= OnCursorSelectionUpdated;
            }

            base.OnGameModeStop();
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            // Both lookups must succeed before any state is built; on failure the method logs and
            // returns, and the index list and the subscription are not rebuilt.
            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _cursorSelectionModule))
            {
                IDrasarioLogger.LogError<GameTags.Module>(GetType().Name, "Failed to retrieve CursorNavigatorModule<CarDealerStation>", null);
                return;
            }

            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out CameraHandlerModule cameraHandlerModule))
            {
                IDrasarioLogger.LogError<GameTags.Module>(GetType().Name, "Failed to retrieve CarDealerCameraHandlerModule", null);
                return;
            }

            _cameraHandler = cameraHandlerModule.PrefabInstance;
            _carDealerGameModeSettings = GameMode.ModeSettings as CarDealerGameModeSettings;

            // One entry per room, in StationsByRoom order, each starting at station 0; the list is
            // rebuilt on every start, so a restart forgets the stations visited before.
            _stationIndexByRoom = new List<int>();
            foreach (var station in _carDealerGameModeSettings.StationsByRoom)
            {
                _stationIndexByRoom.Add(0);
            }

            // Subscribed last, so OnCursorSelectionUpdated cannot run before the index list
            // exists.
            _cursorSelectionModule.OnTargetSelected += OnCursorSelectionUpdated;
        }

        /// <summary>
        /// Navigate to next station.
        /// </summary>
        public CarDealerStation NavToNextStation(bool selectStation = false)
        {
            // For a room with no stations CurrentRoomHasActor is false, so the method returns null
            // before any index arithmetic.
            int stationCount = _carDealerGameModeSettings.StationsByRoom[_roomIndex].Stations.Count;
            if (!CurrentRoomHasActor())
                return null;

            _stationIndexByRoom[_roomIndex]++;
            // Wraps to the first station: with 3 stations, index 2 becomes 3 and is reset to 0; a
            // -1 left by UpdateIndex becomes 0.
            if (_stationIndexByRoom[_roomIndex] >= stationCount)
                _stationIndexByRoom[_roomIndex] = 0;

            var currentStation = _carDealerGameModeSettings.StationsByRoom[_roomIndex].Stations[CurrentStationIndex];
            // Stations without an actor are skipped by recursing. A room whose stations all have
            // no actor returns null before recursing.
            if (currentStation.CurrentActor == null)
                return NavToNextStation(selectStation);

            // Listeners receive the station before it is optionally selected.
            AimAtStation(currentStation);
            _carDealerStationUpdatedEvent?.Invoke(currentStation);

            if (selectStation)
                currentStation.Select();

            return currentStation;
        }

        /// <summary>
        /// Navigate to previous station.
        /// </summary>
        public CarDealerStation NavToPreviousStation(bool selectStation = false)
        {
            int stationCount = _carDealerGameModeSettings.StationsByRoom[_roomIndex].Stations.Count;
            if (!CurrentRoomHasActor())
                return null;

            _stationIndexByRoom[_roomIndex]--;
            // Wraps to the last station: with 4 stations, index 0 becomes -1 and is set to 3; a -1
            // from UpdateIndex becomes -2 and is also set to 3.
            if (_stationIndexByRoom[_roomIndex] < 0)
                _stationIndexByRoom[_roomIndex] = stationCount - 1;

            var currentStation = _carDealerGameModeSettings.StationsByRoom[_roomIndex].Stations[CurrentStationIndex];
            // Same skip rule as forward navigation. A room with no docked actor anywhere returns
            // null before recursing.
            if (_carDealerGameModeSettings.StationsByRoom[_roomIndex].Stations[CurrentStationIndex].CurrentActor == null)
                return NavToPreviousStation(selectStation);

            AimAtStation(currentStation);
            _carDealerStationUpdatedEvent?.Invoke(currentStation);

            if (selectStation)
                currentStation.Select();

            return currentStation;
        }

        /// <summary>
        /// Returns true if there is a building currently selected, false otherwise.
        /// </summary>
        /// <param name="selectedBuilding"></param>
        public bool TryGetCurrentlySelectedStation(out CarDealerStation selectedBuilding)
        {
            int stationCount = _carDealerGameModeSettings.StationsByRoom[_roomIndex].Stations.Count;

            // The range check rejects the -1 that UpdateIndex stores for a station missing from
            // the current room; a null list entry also returns false.
            if (_stationIndexByRoom[_roomIndex] < stationCount && _stationIndexByRoom[_roomIndex] >= 0)
            {
                selectedBuilding = _carDealerGameModeSettings.StationsByRoom[_roomIndex].Stations[_stationIndexByRoom[_roomIndex]];
                return selectedBuilding != null;
            }

            // Sinon, on retourne false.
            selectedBuilding = null;
            return false;
        }

        public void UpdateIndex(CarDealerStation stationSelected)
        {
            // IndexOf gives -1 when the station is not in the current room's list, and that value
            // stays until the next navigation.
            _stationIndexByRoom[_roomIndex] = _carDealerGameModeSettings.StationsByRoom[_roomIndex].Stations.IndexOf(stationSelected);
        }

        /// <summary>
        /// The first await registers a fader request for half the fade; the room switch and the
        /// aiming happen while it is active, and the second half is spent unregistering it. Without
        /// a fade manager the switch happens at once. The index returned by SwitchToNextCamera is
        /// used directly on StationsByRoom, so the camera order must match the room order. The room
        /// resumes at its remembered station, which is selected only after the fade ends.
        /// </summary>
        public async Task<CarDealerStation> GoToNextRoom(bool selectStation = false)
        {
            if (GCU3FadeManager.HasInstance)
            {
                await GCU3FadeManager.Instance.RegisterFaderRequest(this, _roomsNavHalfFadeDuration);
            }

            _roomIndex = _cameraHandler.SwitchToNextCamera();
            
            // Uses the remembered index without the actor check of the navigation methods, so this
            // station may have no docked actor.
            var currentStation = _carDealerGameModeSettings.StationsByRoom[_roomIndex].Stations[CurrentStationIndex];
            DirectAimAtStation(currentStation);
            
            if (GCU3FadeManager.HasInstance)
            {
                await GCU3FadeManager.Instance.UnregisterFaderRequest(this, _roomsNavHalfFadeDuration);
            }

            if (selectStation)
            {
                currentStation.Select();
            }

            return currentStation;
        }

        private void AimAtStation(CarDealerStation station)
        {
            var stationTransform = station.transform;
            var stationWorldPosition = stationTransform.position;
        }

        private void DirectAimAtStation(CarDealerStation station)
        {
            var stationTransform = station.transform;
            var stationWorldPosition = stationTransform.position;
        }

        #endregion

        #region PRIVATE ATTRIBUTES

        /// <summary>
        /// Indexed by room; keeps each room's station while the player visits other rooms.
        /// </summary>
        private List<int> _stationIndexByRoom = null;

        /// <summary>
        /// Set only by GoToNextRoom, from the camera handler; starts at room 0.
        /// </summary>
        private int _roomIndex = 0;
        private float _navDurationBetweenBuildings;
        private float _roomsNavHalfFadeDuration;

        private CameraHandler _cameraHandler;

        private CursorSelectionModule<CarDealerStation> _cursorSelectionModule;
        private CarDealerGameModeSettings _carDealerGameModeSettings;

        private Action<CarDealerStation> _carDealerStationUpdatedEvent;
        private Action _buildingSelectionUpdate;

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Returns true at the first docked station; a room without stations returns false, which
        /// keeps the navigation recursion from starting.
        /// </summary>
        private bool CurrentRoomHasActor()
        {
            foreach (var station in _carDealerGameModeSettings.StationsByRoom[_roomIndex].Stations)
            {
                if (station.CurrentActor != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Null selections are ignored and the previous index stays; the index is updated before
        /// BuildingSelectionUpdated fires, so listeners read the new CurrentStationIndex.
        /// </summary>
        private void OnCursorSelectionUpdated(CarDealerStation station)
        {
            if (station != null)
            {
                UpdateIndex(station);
                _buildingSelectionUpdate?.Invoke();
            }
        }

        #endregion
    }
}
