using Drasario.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.RacingLine {
	/// <summary>
	/// The <see cref="RacingLineAnalyzer"/> describes the driving analysis of a <see cref="IRacingLineUser"/>.
	/// It is created from a <see cref="RacingLine"/> and a <see cref="IRacingLineUser"/>.
	/// From the <see cref="RacingLine"/> the <see cref="RacingLineItem"/> nearest to the user is determined. From there the duration on the <see cref="RacingLineAnalyzer"/> is computed, ie: the distance from the <see cref="RacingLine"/> origin.
	/// The <see cref="RacingLine"/> can be shifted laterally inside its widths to simulate a driving (the shift can be limited to the width).
	/// The <see cref="RacingLine"/> can be associated to a reversed <see cref="RacingLine"/> to compensate missing items. If so, the user can drive on the reversed <see cref="RacingLine"/>. He will keep driving on the reversed <see cref="RacingLine"/> until he get close enough of the <see cref="RacingLine"/>.
	/// Once created, the <see cref="RacingLineAnalyzer"/> is updated from the user with its position and direction.
	/// </summary>
	public class RacingLineAnalyzer {
		#region RacingLineAnalyzer parameters.

		/// <summary>
		/// This is the size of the pre-filled event args pool, which caps the number of crossings
		/// that can wait to be raised. It is also used as the item range for checkpoint closeness.
		/// </summary>
		private const int CheckpointCrossedEventArgsStackSize = 10;

		#endregion

		/// <summary>
		/// The initial 'Duration' on the <see cref="RacingLine"/> when the user is created or when initially started at a defined coItemIndex.
		/// </summary>
		private float _initialDistance = float.MinValue;

		/// <summary>
		/// The arc index of the MainItem on which the user is currently driving on.
		/// </summary>
		private int _arcIndex = int.MinValue;

		/// <summary>
		/// The arc time of the MainItem on which the user is currently driving on.
		/// </summary>
		private float _arcTime = float.MinValue;

		#region Private fields.

		private RacingLine _racingLine;
		private RacingLine _reversedRacingLine;

		/// <summary>
		/// The <see cref="CoItem"/> of the <see cref="RacingLine"/>. -1 if no <see cref="CoItem"/> chosen.
		/// </summary>
		private int _initialCoItemIndex = -1;

		// Analyze from the RacingLine:
		private float _duration;
		private bool _noWrongWay;
		/// <summary>
		/// Determine if the user is on the <see cref="ReversedRacingLine"/>.
		/// </summary>
		private bool _isOnReversedRacingLine;
		private float _mainDistance;
		private float _lastCheckpointDistance;
		private float _distance;
		private float _coefficient;
		private float _lateralDeviationCoefficient;		
		private float _signedWidth;
	
		private	bool _isOnWrongWay;
		private	bool _isOnMainWay;

		/// <summary>
		/// Determine if the initial nearest position, obtained by <see cref="TryInitialize"/>, should be obtained only on the same <see cref="RacingLineItemSeries"/>.
		/// </summary>
		private bool _stayOnInitialItemSeries;
		/// <summary>
		/// The initial <see cref="_mainItemNearestPosition"/> when the user is created or when initially started at a defined coItemIndex.
		/// </summary>
		private Vector3 _initialMainItemNearestPosition = Vector3.zero;
		/// <summary>
		/// The initial <see cref="_mainItemNearestPositionLerpCoefficient"/> when the user is created or when initially started at a defined coItemIndex.
		/// </summary>
		private float _initialMainItemNearestPositionLerpCoefficient;
		/// <summary>
		/// The initial <see cref="_nearestItem"/> when the user is created or when initially started at a defined coItemIndex.
		/// </summary>
		private RacingLineItem _initialNearestItem;
		/// <summary>
		/// The initial <see cref="_nearestPosition"/> when the user is created or when initially started at a defined coItemIndex.
		/// </summary>
		private Vector3 _initialNearestPosition = Vector3.zero;
		/// <summary>
		/// The main <see cref="RacingLineItem" /> nearest to the user.
		/// </summary>
		private Vector3 _mainItemNearestPosition = Vector3.zero;
		/// <summary>
		/// The main lerp coefficient relative to the main <see cref="RacingLineItem"/> nearest to the user.
		/// </summary>
		private float _mainItemNearestPositionLerpCoefficient;
		/// <summary>
		/// The <see cref="RacingLineItem" /> nearest to the user.
		/// </summary>
		private RacingLineItem _nearestItem;
		/// <summary>
		/// The nearest position on <see cref="_nearestItem"/>. Note that this isn't a position on the <see cref="RacingLine"/>. It's an exact position on the user from a <see cref="RacingLineItem"/>.
		/// </summary>
		private Vector3 _nearestPosition = Vector3.zero;
		/// <summary>
		/// The lerp coefficient relative to the <see cref="_nearestItem"/>.
		/// </summary>
		private float _nearestPositionLerpCoefficient;
		/// <summary>
		/// Determine if the user is currently inside the width limits of <see cref="_nearestItem"/>.
		/// </summary>
		private bool _isInWidthLimit;

		// Race:
		private Checkpoint[] _checkpoints;
		private bool _isRaceLooping;
		private int _raceLapCount = int.MinValue;
		private int _raceLapLastCheckpointIndex = int.MinValue;
		private KeyValuePair<float, RacingLineItem>[] _checkpointData;
		private float _raceLapLength = 10000f;
		private float _raceMaxMainDistance = float.MaxValue;
		private int _initialRaceRanking = int.MinValue;
		private int _raceLapIndex = int.MinValue;
		private int _raceLapIndexBegin = -1;
		private int _initialPreviousCheckpointIndex = int.MinValue;
		private int _previousCheckpointIndex = int.MinValue;
		private CheckpointIntersectionState _previousCheckpointIntersectionState;
		private int _initialNextCheckpointIndex = int.MinValue;
		private int _nextCheckpointIndex = int.MinValue;
		private CheckpointIntersectionState _nextCheckpointIntersectionState;
		private int _farthestCheckpointCrossedIndex = int.MinValue;

		// External members:
		private IRacingLineUser _user;

		// Event handler
		private RacingLineEventHandler _eventHandler;

		// To do race calculations in the background:
		private readonly object _eventTypesLocker = new object();
		private List<EventType> _eventTypes = new List<EventType>();

		private EventHandler<CheckpointCrossedEventArgs> _checkpointCrossedEventHandler;
		private object _checkpointCrossedEventArgsLocker = new object();
		private Queue<CheckpointCrossedEventArgs> _checkpointCrossedEventArgsStack = new Queue<CheckpointCrossedEventArgs>();
		private List<CheckpointCrossedEventArgs> _checkpointCrossedEventArgs = new List<CheckpointCrossedEventArgs>(CheckpointCrossedEventArgsStackSize);

		#endregion

		/// <summary>
		/// Creates a <see cref="RacingLineAnalyzer"/> instance from a <see cref="RacingLine"/>. This constructor for the users' <see cref="RacingLine"/>.
		/// </summary>
		/// <param name="racingLine"></param>
		public RacingLineAnalyzer(RacingLine racingLine, IRacingLineUser user = null, RacingLine reversedRacingLine = null, bool noWrongWay = false, bool stayOnInitialItemSeries = false, int initialCoItemIndex = -1, Checkpoint[] checkpoints = null, int raceLapCount = 1) {
			_racingLine = racingLine;
			_user = user;
			_reversedRacingLine = reversedRacingLine;
			_noWrongWay = noWrongWay;
			_stayOnInitialItemSeries = stayOnInitialItemSeries;
			_initialCoItemIndex = initialCoItemIndex;
			_checkpoints = checkpoints;
			// The lap count is at least 1. Zero or negative values act as a single lap.
			_raceLapCount = Mathf.Max(1, raceLapCount);

			// To do race calculations in the background:
			_checkpointCrossedEventArgsStack.Clear();
			// Pre-fills the event args pool, so crossing checkpoints does not allocate.
			for (int index = 0; index < CheckpointCrossedEventArgsStackSize; ++index) {
				_checkpointCrossedEventArgsStack.Enqueue(new CheckpointCrossedEventArgs());
			}
		}

		/// <summary>
		/// Gets the initial 'Duration' on the <see cref="RacingLine"/> when the user is created or when initially started at a defined coItemIndex.
		/// </summary>
		public float InitialDistance { get { return _initialDistance; } }

		/// <summary>
		/// Gets the associated <see cref="RacingLine"/>.
		/// </summary>
		public RacingLine RacingLine { get { return _racingLine; } }

		/// <summary>
		/// Gets the associated reversed <see cref="RacingLine"/>.
		/// </summary>
		public RacingLine ReversedRacingLine { get { return _reversedRacingLine; } }

		/// <summary>
		/// Gets if the wrong way events are disabled.
		/// </summary>
		public bool NoWrongWay { get { return _noWrongWay; } }

		/// <summary>
		/// Determine if the user is on the <see cref="ReversedRacingLine"/>.
		/// </summary>
		public bool IsOnReversedRacingLine { get { return _isOnReversedRacingLine; } }

		/// <summary>
		/// Determine if the <see cref="RacingLineAnalyzer"/> has been created.
		/// </summary>
		public bool IsValid { get { return _racingLine != null && _racingLine.IsValid; } }

		/// <summary>
		/// Determine if the <see cref="RacingLineAnalyzer"/> has been initialized.
		/// </summary>
		public bool IsInitialized { get { return _initialNearestItem != null && _initialDistance != float.MinValue && _initialRaceRanking != int.MinValue; } }

		/// <summary>
		/// Determine if the <see cref="RacingLineAnalyzer"/> has been updated with a <see cref="RacingLineItem"/>.
		/// </summary>
		public bool HasNearestItem { get { return _nearestItem != null; } }

		/// <summary>
		/// Distance to the plane of checkpoint 0. It is NaN when there is no nearest item or no
		/// checkpoint.
		/// </summary>
		public float DistanceToStartCheckpointPlane {
			get {
				float distanceToCheckpointPlane;
				float signedFrontDistance;
				TryGetDistanceToCheckpointPlane(0, out distanceToCheckpointPlane, out signedFrontDistance);
				return distanceToCheckpointPlane;
			}
		}

		/// <summary>
		/// Gets the 'Duration' on the <see cref="RacingLine"/> (ie: the distance from the <see cref="RacingLine"/> origin) which can be calculated from the main <see cref="RacingLineItem"/> or not (see <see cref="MainDistance"/> for more details).
		/// </summary>
		public float MainDistance { get { return _mainDistance; } }

		/// <summary>
		/// Gets the mainDistance on the MainWay when the analyzer had cross the last Checkpoint.
		/// </summary>
		public float LastCheckpointDistance { get { return _lastCheckpointDistance; } }

		/// <summary>
		/// Gets the 'Duration' on the <see cref="RacingLine"/> (ie: the distance from the <see cref="RacingLine"/> origin).
		/// </summary>
		public float Distance { get { return _distance; } }

		/// <summary>
		/// Gets the signed distance from <see cref="_nearestItem"/> to the user along <see cref="_nearestItem"/>.'<see cref="Right"/> vector.
		/// </summary>
		public float LateralDeviation {
			get {
				if (!HasNearestItem) {
					return 0f;
				}

				// Positive on the nearest item's right, negative on its left. This is measured
				// from the item's own position, not interpolated.
				return Vector3Extensions.DotProduct(_user.Position - _nearestItem.Position, _nearestItem.Right);
			}
		}

		/// <summary>
		/// Gets the curvature radius of the turn of the <see cref="RacingLineItem"/> currently driven on.
		/// </summary>
		public float CurvatureRadius { get { return !HasNearestItem ? float.MaxValue : _nearestItem.CurvatureRadius; } }

		/// <summary>
		/// Gets the <see cref="RacingLine"/> Right/Left coefficient.
		/// </summary>
		public float Coefficient { get { return _coefficient; } }

		/// <summary>
		/// Gets the <see cref="RacingLine"/> Lateral Deviation coefficient.
		/// </summary>
		public float LateralDeviationCoefficient { get { return _lateralDeviationCoefficient; } }

		/// <summary>
		/// The signed width between the left side and the right side of the <see cref="RacingLine"/> depending on the <see cref="_coefficient"/>, and the <see cref="_lateralDeviationCoefficient"/>. This width can be negative, see <see cref="RacingLineItem.SignedWidth"/>.
		/// </summary>
		public float SignedWidth { get { return _signedWidth; } }

		/// <summary>
		/// The arc index of the MainItem on which the user is currently driving on.
		/// </summary>
		public int ArcIndex { get { return _arcIndex; } }
		
		/// <summary>
		///  The arc time of the MainItem on which the user is currently driving on.
		/// </summary>
		public float ArcTime { get { return _arcTime; } }
		
		/// <summary>
		/// Gets if the user is on the wrong way.
		/// </summary>
		public bool IsOnWrongWay { get { return _isOnWrongWay; } }

		/// <summary>
		/// Gets if the user is on the main way.
		/// </summary>
		public bool IsOnMainWay { get { return _isOnMainWay; } }

		/// <summary>
		/// The <see cref="_nearestPosition"/> on <see cref="_mainItemNearestPosition"/> to the user. Note that this isn't a position on the <see cref="RacingLine"/>. It's an exact position on the user from the <see cref="RacingLine"/>.
		/// </summary>
		public Vector3 MainItemNearestPosition { get { return _mainItemNearestPosition; } }

		/// <summary>
		/// The lerp coefficient relative to the main <see cref="RacingLineItem"/> nearest to the user.
		/// </summary>
		public float MainItemNearestPositionLerpCoefficient { get { return _mainItemNearestPositionLerpCoefficient; } }

		/// <summary>
		/// The nearest <see cref="RacingLineItem"/> instance to the user.
		/// </summary>
		public RacingLineItem NearestItem { get { return _nearestItem; } }

		/// <summary>
		/// The nearest main <see cref="RacingLineItem"/> instance to the user.
		/// </summary>
		public RacingLineItem NearestMainItem { get { return _nearestItem.MainItem == null ? _nearestItem : _nearestItem.MainItem; } }

		/// <summary>
		/// The nearest position on <see cref="_nearestItem"/>. Note that this isn't a position on the <see cref="RacingLine"/>. It's an exact position on the user from a <see cref="RacingLineItem"/>.
		/// </summary>
		public Vector3 NearestPosition { get { return _nearestPosition; } }

		/// <summary>
		/// The lerp coefficient relative to the <see cref="_nearestItem"/>.
		/// </summary>
		public float NearestPositionLerpCoefficient { get { return _nearestPositionLerpCoefficient; } }

		/// <summary>
		/// Determine if the user is currently inside the width limits of <see cref="_nearestItem"/>.
		/// </summary>
		public bool IsInWidthLimit { get { return _isInWidthLimit; } }

		public Checkpoint[] Checkpoints { get { return _checkpoints; } }

		public bool NoCheckpoint { get { return _checkpoints == null || _checkpoints.Length == 0; } }

		public bool NoCheckpointData { get { return _checkpointData == null || _checkpointData.Length == 0; } }

		public bool IsRaceLooping { get { return _isRaceLooping; } }

		public int RaceLapCount { get { return _raceLapCount; } }

		public int RaceLapLastCheckpointIndex { get { return _raceLapLastCheckpointIndex; } }

		public float RaceLapLength { get { return _raceLapLength; } }

		public float RaceMaxMainDistance { get { return _raceMaxMainDistance; } }

		/// <summary>
		/// For a non-looping race with one checkpoint, the divisor is float.MaxValue and the ratio
		/// stays near 0.
		/// </summary>
		public float RaceCompleteCoefficient { get { return _mainDistance / _raceMaxMainDistance; } }

		/// <summary>
		/// This is the distance driven past the race length, and 0 before the end.
		/// </summary>
		public float RaceOvertakingDistance { get { return Mathf.Max(0f, _mainDistance - _raceMaxMainDistance); } }

		public int InitialRaceRanking {
			get { return _initialRaceRanking; }
			set { _initialRaceRanking = value; }
		}

		public int RaceLapIndex { get { return _raceLapIndex; } }

		public int PreviousCheckpointIndex { get { return _previousCheckpointIndex; } }

		public CheckpointIntersectionState PreviousCheckpointIntersectionState { get { return _previousCheckpointIntersectionState; } }

		public int NextCheckpointIndex { get { return _nextCheckpointIndex; } }

		public CheckpointIntersectionState NextCheckpointIntersectionState { get { return _nextCheckpointIntersectionState; } }

		public int FarthestCheckpointCrossedIndex { get { return _farthestCheckpointCrossedIndex; } }

		/// <summary>
		/// Index 0 is the start checkpoint. Next indices of 0 or less, including negative ones in
		/// looping races, mean it is not crossed yet.
		/// </summary>
		public bool HasCrossedStartCheckpoint { get { return _nextCheckpointIndex > 0; } }

		/// <summary>
		/// Finished once the lap index reaches the lap count. For example, with 3 laps, lap index 3
		/// is finished.
		/// </summary>
		public bool IsRaceFinished { get { return _raceLapIndex >= _raceLapCount; } }

		public IRacingLineUser User { get { return _user; } }

		public int RaceLapIndexBegin {
			get { return _raceLapIndexBegin; }
			set { _raceLapIndexBegin = value; }
		}

		/// <summary>
		/// Notifies the wrong way, main way and width limit changes.
		/// </summary>
		public event RacingLineEventHandler EventHandler {
			add {
				// Removing before adding makes a repeated subscription of the same delegate a
				// no-op.
				_eventHandler -= value; // This is to ensure the event is subscribed once.
				_eventHandler += value;
			}
			remove {
				_eventHandler -= value;
			}
		}

		/// <summary>
		/// Notifies the crossed checkpoints.
		/// </summary>
		public event EventHandler<CheckpointCrossedEventArgs> CheckpointCrossedEventHandler {
			add {
				// Removing before adding makes a repeated subscription of the same delegate a
				// no-op.
				_checkpointCrossedEventHandler -= value; // This is to ensure the event is subscribed once.
				_checkpointCrossedEventHandler += value;
			}
			remove {
				_checkpointCrossedEventHandler -= value;
			}
		}

		/// <summary>
		/// Call this before using your copy to release it.
		/// </summary>
		public virtual void Destroy() {
			_racingLine = null;
			_reversedRacingLine = null;
			_initialNearestItem = null;
			_nearestItem = null;

			// Race:
			_checkpoints = null;
			_checkpointData = null;

			// To do race calculations in the background:
			if (_eventTypes != null) {
				_eventTypes.Clear();
				_eventTypes = null;
			}
		}

		private void RaiseEvent(EventType eventType, bool isEventRaisedOnMainThread = true) {
			RacingLineEventHandler eventHandler = _eventHandler;
			if (eventHandler != null) {
				eventHandler(this, eventType);
			}
		}

		private void RaiseMainWayEvent(bool isOnMainWay) {
			EventType eventType = isOnMainWay ? EventType.RecoverMainWay : EventType.LeaveMainWay;
			RaiseEvent(eventType);
		}
	
		private void RaiseWidthLimitEvent(bool isInWidthLimit) {
			EventType eventType = isInWidthLimit ? EventType.RecoverWidthLimit : EventType.LeaveWidthLimit;
			RaiseEvent(eventType);
		}

		private bool TryRaiseWrongWayEvent(bool isOnWrongWay) {
			if (_noWrongWay) {
				return false;
			}

			EventType eventType = isOnWrongWay ? EventType.StartWrongWay : EventType.StopWrongWay;
			RaiseEvent(eventType);

			return true;
		}

		private void InitializeNearestData(Vector3 position, Vector3 direction, bool isOnWrongWay, bool widthLimit) {
			_isOnReversedRacingLine = false;
			// If the main line finds no initial position and a non-empty reversed line exists, the
			// reversed line is used and flagged.
			if (!_racingLine.TryGetInitialNearestData(position, direction, true, _stayOnInitialItemSeries, isOnWrongWay, widthLimit, out _mainItemNearestPosition, out _mainItemNearestPositionLerpCoefficient, out _nearestItem, out _nearestPosition, out _nearestPositionLerpCoefficient, out _coefficient, out _lateralDeviationCoefficient, out _signedWidth)) {
				if (_reversedRacingLine != null && 0 < _reversedRacingLine.ItemCount) {
					_reversedRacingLine.TryGetInitialNearestData(position, direction, true, _stayOnInitialItemSeries, isOnWrongWay, widthLimit, out _mainItemNearestPosition, out _mainItemNearestPositionLerpCoefficient, out _nearestItem, out _nearestPosition, out _nearestPositionLerpCoefficient, out _coefficient, out _lateralDeviationCoefficient, out _signedWidth);
					_isOnReversedRacingLine = true;
				}
			}

			_initialMainItemNearestPosition = _mainItemNearestPosition;
			_initialMainItemNearestPositionLerpCoefficient = _mainItemNearestPositionLerpCoefficient;
			// After the search, the item is swapped for the chosen co-item. With -1 no co-item is
			// chosen.
			_nearestItem = _nearestItem.GetItem(_initialCoItemIndex);
			_initialNearestItem = _nearestItem;
			_initialNearestPosition = _nearestPosition;
		}

		private bool TryReinitializeNearestData(Vector3 position, Vector3 direction, bool isForwardSearch, bool previousOnWrongWayState, float maxLengthOffset) {
			_isInWidthLimit = true;
			bool state;
			Vector3 mainItemNearestPosition;
			float mainItemDistance;
			float mainItemNearestPositionLerpCoefficient;
			RacingLineItem nearestItem;
			Vector3 nearestPosition;
			float nearestPositionLerpCoefficient;
			float distance;
			float coefficient;
			float lateralDeviationCoefficient;
			float signedWidth;

			// The first search stays within the width limit. If it fails, a second search without
			// the limit is tried and the user is marked outside the limit.
			if (!_initialNearestItem.TryGetNearestPosition(position, direction, true, _stayOnInitialItemSeries, isForwardSearch, previousOnWrongWayState, out state, maxLengthOffset, _initialMainItemNearestPosition, out mainItemNearestPosition, out mainItemDistance, out mainItemNearestPositionLerpCoefficient, _initialNearestPosition, out nearestItem, out nearestPosition, out distance, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth)) {
				_isInWidthLimit = false;
				if (!_initialNearestItem.TryGetNearestPosition(position, direction, true, _stayOnInitialItemSeries, isForwardSearch, previousOnWrongWayState, out state, maxLengthOffset, _initialMainItemNearestPosition, out mainItemNearestPosition, out mainItemDistance, out mainItemNearestPositionLerpCoefficient, _initialNearestPosition, out nearestItem, out nearestPosition, out distance, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, false)) {
					return false;
				}
			}

			_isOnWrongWay = state;
			_mainDistance = mainItemDistance;
			_distance = distance;
			_mainItemNearestPosition = mainItemNearestPosition;
			_mainItemNearestPositionLerpCoefficient = mainItemNearestPositionLerpCoefficient;
			_nearestItem = nearestItem;
			_nearestPosition = nearestPosition;
			_nearestPositionLerpCoefficient = nearestPositionLerpCoefficient;
			_coefficient = coefficient;
			_lateralDeviationCoefficient = lateralDeviationCoefficient;
			_signedWidth = signedWidth;
			return true;
		}
		
		/// <summary>
		/// This should be calls from Destroy methods by all plugins
		/// </summary>
		public virtual void Set(RacingLineAnalyzer analyzer) {
			_racingLine = analyzer._racingLine;
			_reversedRacingLine = analyzer._reversedRacingLine;
			_isOnReversedRacingLine = analyzer._isOnReversedRacingLine;
			_mainDistance = analyzer._mainDistance;
			_lastCheckpointDistance = analyzer._lastCheckpointDistance;
			_distance = analyzer._distance;
			_coefficient = analyzer._coefficient;
			_lateralDeviationCoefficient = analyzer._lateralDeviationCoefficient;
			_signedWidth = analyzer._signedWidth;
			_arcIndex = analyzer._arcIndex;
			_arcTime = analyzer._arcTime;
			_isOnWrongWay = analyzer._isOnWrongWay;
			_isOnMainWay = analyzer._isOnMainWay;
			_initialMainItemNearestPosition = analyzer._initialMainItemNearestPosition;
			_initialMainItemNearestPositionLerpCoefficient = analyzer._initialMainItemNearestPositionLerpCoefficient;
			_initialNearestItem = analyzer._initialNearestItem;
			_initialNearestPosition = analyzer._initialNearestPosition;
			_mainItemNearestPosition = analyzer._mainItemNearestPosition;
			_mainItemNearestPositionLerpCoefficient = analyzer._mainItemNearestPositionLerpCoefficient;
			_nearestItem = analyzer._nearestItem;
			_nearestPosition = analyzer._nearestPosition;
			_nearestPositionLerpCoefficient = analyzer._nearestPositionLerpCoefficient;

			// Race
			_checkpoints = analyzer._checkpoints;
			_isRaceLooping = analyzer._isRaceLooping;
			_raceLapCount = analyzer._raceLapCount;
			_raceLapLastCheckpointIndex = analyzer._raceLapLastCheckpointIndex;
			if (analyzer._checkpointData != null) {
				int count = analyzer._checkpointData.Length;
				_checkpointData = new KeyValuePair<float, RacingLineItem>[count];
				for (int index = 0; index < count; ++index) {
					KeyValuePair<float, RacingLineItem> value = analyzer._checkpointData[index];
					_checkpointData[index] = new KeyValuePair<float, RacingLineItem>(value.Key, value.Value);
				}
			}
			else {
				_checkpointData = null;
			}
			_raceLapLength = analyzer._raceLapLength;
			_raceMaxMainDistance = analyzer._raceMaxMainDistance;
			_raceLapIndex = analyzer._raceLapIndex;
			_raceLapIndexBegin = analyzer._raceLapIndexBegin;
			_previousCheckpointIndex = analyzer._previousCheckpointIndex;
			_previousCheckpointIntersectionState = analyzer._previousCheckpointIntersectionState;
			_nextCheckpointIndex = analyzer._nextCheckpointIndex;
			_nextCheckpointIntersectionState = analyzer._nextCheckpointIntersectionState;
			_farthestCheckpointCrossedIndex = analyzer._farthestCheckpointCrossedIndex;

			// External members
			_user = analyzer._user;
		}

		/// <summary>
		/// Initializes the <see cref="RacingLineAnalyzer"/>'s <see cref="RacingLineItem" /> from users' position.
		/// If it's on a <see cref="ReversedItem"/>, it will compute the distance on the associated reversed <see cref="RacingLine"/>.
		/// </summary>
		public bool TryInitialize(bool isOnWrongWay = false, bool widthLimit = true, bool restart = false, bool initializeRaceData = true, RacingLineAnalyzer racingLineAnalyzer = null, int raceLapIndexBegin = -1) {
			if (raceLapIndexBegin != -1) {
				_raceLapIndexBegin = raceLapIndexBegin;
			}
			return TryInitialize(_user.Position, _user.Direction, isOnWrongWay, widthLimit, restart, initializeRaceData, racingLineAnalyzer);
		}
		
		/// <summary>
		/// Initializes the <see cref="RacingLineAnalyzer"/>'s <see cref="RacingLineItem" /> from users' position.
		/// If it's on a <see cref="ReversedItem"/>, it will compute the distance on the associated reversed <see cref="RacingLine"/>.
		/// </summary>
		public bool TryInitialize(Vector3 position, Vector3  direction, bool isOnWrongWay = false, bool widthLimit = true, bool restart = false, bool initializeRaceData = true, RacingLineAnalyzer racingLineAnalyzer = null) {
			if (_racingLine == null || !_racingLine.IsInitialized) {
				return false;
			}

			_nearestItem = null;

			if (racingLineAnalyzer != null) {
				// Copies another analyzer's state, then re-searches from the given position so
				// _nearestItem matches the current position.
				Set(racingLineAnalyzer);

				// Nearest item must be updated to prevent from later error in RacingLineUserBase.Update after replace.
				float mainItemNearestPositionLerpCoefficient;
				float nearestPositionLerpCoefficient;
				TryUpdateNearestData(position, direction, _stayOnInitialItemSeries, true, _raceLapLength, out mainItemNearestPositionLerpCoefficient, out nearestPositionLerpCoefficient);
			}
			else {
				InitializeNearestData(position, direction, isOnWrongWay, widthLimit);
				
				_arcIndex = _nearestItem.ArcIndex;
				_arcTime = _nearestItem.ArcTime;

				_isOnWrongWay = isOnWrongWay;
				TryRaiseWrongWayEvent(isOnWrongWay);

				// The user is on the main way exactly when the nearest item has no main item.
				_isOnMainWay = _nearestItem.MainItem == null;
				RaiseMainWayEvent(_isOnMainWay);

				// A restart reuses the values stored at the first initialization and does not
				// recompute checkpoint data.
				if(restart) {
					_mainDistance = _initialDistance;
					_distance = _initialDistance;

					// Race
					_raceLapIndex = _raceLapIndexBegin;
					_previousCheckpointIndex = _initialPreviousCheckpointIndex;
					_previousCheckpointIntersectionState = CheckpointIntersectionState.None;
					_nextCheckpointIndex = _initialNextCheckpointIndex;
					_nextCheckpointIntersectionState = CheckpointIntersectionState.None;
				}
				else if (initializeRaceData) {
					// Race
					TryInitializeRaceData();
				}
			}

			// The width-limit state is taken from the argument, not from the search.
			_isInWidthLimit = widthLimit;
			return true;
		}

		/// <summary>
		/// To do race calculations in the background.
		/// </summary>
		public void Reset() {
			// Returns pending args to the pool without raising them, so those crossings are
			// dropped.
			foreach(CheckpointCrossedEventArgs args in _checkpointCrossedEventArgs) {
				_checkpointCrossedEventArgsStack.Enqueue(args);
			}
			_checkpointCrossedEventArgs.Clear();
		}

		/// <summary>
		/// Race Leave the initial RaceRanking unchanged.
		/// </summary>
		public void SetCheckpoints(Checkpoint[] checkpoints, int raceLapCount, out bool areRaceDataInitialized) {
			_checkpoints = checkpoints;
			_raceLapCount = Mathf.Max(1, raceLapCount);

			// Race data needs a nearest item to measure from. Without one, the checkpoints are
			// stored but their data is not built.
			areRaceDataInitialized = HasNearestItem ? TryInitializeRaceData() : false;
		}

		/// <summary>
		/// To do race calculations in the background.
		/// </summary>
		public void RaiseCheckpointCrossedEvents() {
			lock(_checkpointCrossedEventArgsLocker) {
				if(_checkpointCrossedEventArgs != null) {
					foreach(CheckpointCrossedEventArgs args in _checkpointCrossedEventArgs) {
						try {
							if(_checkpointCrossedEventHandler != null) {
								_checkpointCrossedEventHandler(this, args);
							}
						}
						catch (Exception e) {
							// A failing subscriber is logged and the other args are still raised
							// and recycled.
							Debug.LogWarning(string.Format("RaiseCheckpointCrossedEvents exception: {0} \n {1}", e.Message, e.StackTrace));
						}
						_checkpointCrossedEventArgsStack.Enqueue(args);
					}
					// The list is cleared only after the loop, because clearing it while iterating
					// would end the enumeration. Each arg has already been returned to the pool.
					_checkpointCrossedEventArgs.Clear(); // Must be cleared at the end.
				}
			}
		}

		/// <summary>
		/// Updates  <see cref="RacingLineAnalyzer"/> from <see cref="IRacingLineUser"/> position.
		/// </summary>
		private bool TryUpdateNearestData(Vector3 position, Vector3 direction, bool stayOnItemSeries, bool isForwardSearch, float mainItemMaxLengthOffset, out float mainItemNearestLengthOffset, out float nearestLengthOffset) {
			if (_nearestItem == null) {
				mainItemNearestLengthOffset = 0f;
				nearestLengthOffset = 0f;
				return false;
			}

			_isInWidthLimit = true;
			
			bool isOnWrongWay;
			Vector3 mainItemNearestPosition;
			float mainItemNearestPositionLerpCoefficient;
			RacingLineItem nearestItem;
			Vector3 nearestPosition;
			float nearestPositionLerpCoefficient;
			float coefficient;
			float lateralDeviationCoefficient;
			float signedWidth;

			// The nearest-position search runs up to four times: first forwards then backwards
			// within the width limit, then the same two without it. _isInWidthLimit becomes false
			// only when both width-limited searches fail.
			if (!_nearestItem.TryGetNearestPosition(position, direction, false, stayOnItemSeries, isForwardSearch, _isOnWrongWay, out isOnWrongWay, mainItemMaxLengthOffset, _mainItemNearestPosition, out mainItemNearestPosition, out mainItemNearestLengthOffset, out mainItemNearestPositionLerpCoefficient, _nearestPosition, out nearestItem, out nearestPosition, out nearestLengthOffset, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, true, false)) {
				if (!_nearestItem.TryGetNearestPosition(position, direction, false, stayOnItemSeries, !isForwardSearch, _isOnWrongWay, out isOnWrongWay, mainItemMaxLengthOffset, _mainItemNearestPosition, out mainItemNearestPosition, out mainItemNearestLengthOffset, out mainItemNearestPositionLerpCoefficient, _nearestPosition, out nearestItem, out nearestPosition, out nearestLengthOffset, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, true, false)) {
					_isInWidthLimit = false;
					if (!_nearestItem.TryGetNearestPosition(position, direction, false, stayOnItemSeries, isForwardSearch, _isOnWrongWay, out isOnWrongWay, mainItemMaxLengthOffset, _mainItemNearestPosition, out mainItemNearestPosition, out mainItemNearestLengthOffset, out mainItemNearestPositionLerpCoefficient, _nearestPosition, out nearestItem, out nearestPosition, out nearestLengthOffset, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, false, false)) {
						if (!_nearestItem.TryGetNearestPosition(position, direction, false, stayOnItemSeries, !isForwardSearch, _isOnWrongWay, out isOnWrongWay, mainItemMaxLengthOffset, _mainItemNearestPosition, out mainItemNearestPosition, out mainItemNearestLengthOffset, out mainItemNearestPositionLerpCoefficient, _nearestPosition, out nearestItem, out nearestPosition, out nearestLengthOffset, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, false, false)) {
							return false;
						}
					}
				}
			}
				
			_isOnWrongWay = isOnWrongWay;
			_mainItemNearestPosition = mainItemNearestPosition;
			_mainItemNearestPositionLerpCoefficient = mainItemNearestPositionLerpCoefficient;
			_nearestItem = nearestItem;
			_nearestPosition = nearestPosition;
			_nearestPositionLerpCoefficient = nearestPositionLerpCoefficient;
			_coefficient = coefficient;
			_lateralDeviationCoefficient = lateralDeviationCoefficient;
			_signedWidth = signedWidth;

			_arcIndex = _nearestItem.ArcIndex;
			_arcTime = _nearestItem.ArcTime;

			return true;
		}

		/// <summary>
		/// Updates  <see cref="RacingLineAnalyzer"/> from <see cref="IRacingLineUser"/> position, and raises the appropriate events. 
		/// </summary>
		private bool TryUpdate(Vector3 position, Vector3 direction, bool stayOnItemSeries, bool isForwardSearch, float mainItemMaxLengthOffset = -1f) {
			bool isOnWrongWay = _isOnWrongWay;
			bool isInWidthLimit = _isInWidthLimit;
			
			float mainItemNearestLengthOffset;
			float nearestLengthOffset;
			// -1 is the marker for "no limit given", in which case the search may move up to one
			// lap length.
			if(!TryUpdateNearestData(position, direction, stayOnItemSeries, isForwardSearch, mainItemMaxLengthOffset != -1f ? mainItemMaxLengthOffset : _raceLapLength, out mainItemNearestLengthOffset, out nearestLengthOffset)) {
				return false;
			}
			
			// The offsets from the search are added to the distances, so _mainDistance and
			// _distance accumulate over updates rather than being recomputed.
			_mainDistance += mainItemNearestLengthOffset;
			_distance += nearestLengthOffset;

			// Events fire only on a change from the state held before this update.
			if (_isOnWrongWay != isOnWrongWay) {
				TryRaiseWrongWayEvent(_isOnWrongWay);
			}

			bool isOnMainWay = _isOnMainWay;
			_isOnMainWay = _nearestItem.MainItem == null;
			if (_isOnMainWay != isOnMainWay) {
				RaiseMainWayEvent(_isOnMainWay);
			}

			if (_isInWidthLimit != isInWidthLimit) {
				RaiseWidthLimitEvent(_isInWidthLimit);
			}

			// Pending crossings are raised on every update, which also returns their args to the
			// pool.
			RaiseCheckpointCrossedEvents();

			_arcIndex = _nearestItem.ArcIndex;
			_arcTime = _nearestItem.ArcTime;

			return true;
		}

		/// <summary>
		///  Updates  <see cref="RacingLineAnalyzer"/> from <see cref="IRacingLineUser"/> position.
		/// </summary>
		public void Update(Vector3 position, Vector3 direction, bool stayOnItemSeries, bool isForwardSearch, float mainItemMaxLengthOffset = -1f) {
			if(!TryUpdate(position, direction, stayOnItemSeries, isForwardSearch, mainItemMaxLengthOffset)) {
				// When the incremental search from the current item fails, the search restarts
				// from the initial item, forwards, and up to one lap length away.
				TryReinitializeNearestData(position, direction, true, _isOnWrongWay, _raceLapLength);
			}
		}

		/// <summary>
		/// Race
		/// </summary>
		private void RaisePreviousCheckpointCrossedEvent(CheckpointIntersectionState nextCheckpointIntersectionState, float duration, float elapsedTime) {
			int checkpointCrossedIndex = _previousCheckpointIndex;
			// The main distance is snapped to the crossed checkpoint's exact distance, which
			// removes accumulated drift.
			_mainDistance = GetMainDistanceToCheckpoint(checkpointCrossedIndex);
			_nextCheckpointIndex = checkpointCrossedIndex;
			_nextCheckpointIntersectionState = nextCheckpointIntersectionState;

			// A backward crossing makes the crossed checkpoint the next one again and steps the
			// previous index down. The lap index follows the new previous checkpoint, so it can
			// decrease.
			_previousCheckpointIndex = checkpointCrossedIndex - 1;
			_raceLapIndex = GetCheckpointLapIndex(_previousCheckpointIndex);
			int nextLap = GetCheckpointLapIndex(checkpointCrossedIndex);
			// A new lap starts when the next checkpoint lies on a higher lap that is still within
			// the race. The race finishes when that lap reaches the lap count.
			bool willStartNewLap = _raceLapIndex < nextLap && nextLap < _raceLapCount;
			bool willFinishRace = _raceLapCount <= nextLap;

			// Event args come from a fixed pool of 10, filled in the constructor. The pool is
			// refilled only by RaiseCheckpointCrossedEvents or Reset. More than 10 crossings
			// pending between those calls would make Queue.Dequeue throw.
			CheckpointCrossedEventArgs args = _checkpointCrossedEventArgsStack.Dequeue();
			if(!_checkpointCrossedEventArgs.Contains(args)) {
				args.Time = duration - elapsedTime;
				args.RaceLapCount = _raceLapCount;
				args.RaceLapIndex = _raceLapIndex;
				args.CheckpointIndex = checkpointCrossedIndex;
				args.IsLapFinished = false;
				args.IsRaceFinished = false;
				args.NextCheckpointIndex = _nextCheckpointIndex;
				args.WillStartNewLap = willStartNewLap;
				args.WillFinishRace = willFinishRace;
				args.FarthestCheckpointCrossedIndex = _farthestCheckpointCrossedIndex;
				_checkpointCrossedEventArgs.Add(args);
			}
		}

		/// <summary>
		/// Race
		/// </summary>
		private void RaiseNextCheckpointCrossedEvent(bool updateMainDistance, CheckpointIntersectionState previousCheckpointIntersectionState, float duration, float elapsedTime) {
			int checkpointCrossedIndex = _nextCheckpointIndex;
			if (updateMainDistance) {
				_mainDistance = GetMainDistanceToCheckpoint(checkpointCrossedIndex);
			}
			_lastCheckpointDistance = _mainDistance;

			_previousCheckpointIndex = checkpointCrossedIndex;
			_previousCheckpointIntersectionState = previousCheckpointIntersectionState;
			
			_nextCheckpointIndex = checkpointCrossedIndex + 1;
			// The farthest index only grows, so backward crossings never reduce it.
			_farthestCheckpointCrossedIndex = Math.Max(_farthestCheckpointCrossedIndex, checkpointCrossedIndex);

			int previousLap = GetCheckpointLapIndex(checkpointCrossedIndex);
			// The lap is finished when the crossed checkpoint belongs to a later lap than the
			// current one. Example with 4 checkpoints: crossing index 4 moves the lap from 0 to 1.
			// If that lap is at least the lap count, the race is finished.
			bool isLapFinished = _raceLapIndex < previousLap;
			bool isRaceFinished = _raceLapCount <= previousLap;
			_raceLapIndex = previousLap;
			int nextLap = GetCheckpointLapIndex(_nextCheckpointIndex);
			bool willStartNewLap = _raceLapIndex < nextLap && nextLap < _raceLapCount;
			bool willFinishRace = _raceLapCount <= nextLap;

			CheckpointCrossedEventArgs args = _checkpointCrossedEventArgsStack.Dequeue();
			if(!_checkpointCrossedEventArgs.Contains(args)) {
				args.Time = duration - elapsedTime;
				args.RaceLapCount = _raceLapCount;
				args.RaceLapIndex = _raceLapIndex;
				args.CheckpointIndex = checkpointCrossedIndex;
				args.IsLapFinished = isLapFinished;
				args.IsRaceFinished = isRaceFinished;
				args.NextCheckpointIndex = _nextCheckpointIndex;
				args.WillStartNewLap = willStartNewLap;
				args.WillFinishRace = willFinishRace;
				args.FarthestCheckpointCrossedIndex = _farthestCheckpointCrossedIndex;
				_checkpointCrossedEventArgs.Add(args);
			}
		}

		/// <summary>
		/// Race
		/// </summary>
		private bool HasCheckpointIntersectionStateChanged(CheckpointIntersectionState checkpointPreviousIntersectionState, float signedMinDistanceToCheckpoint, out CheckpointIntersectionState checkpointIntersectionState) {
			// Mathf.Sign returns 1 for zero, so exact zero is tested first to produce
			// Intersection.
			float sign = Mathf.Sign(signedMinDistanceToCheckpoint);
			if (signedMinDistanceToCheckpoint == 0f) {
				checkpointIntersectionState = CheckpointIntersectionState.Intersection;
			}
			else if (sign == -1f) {
				checkpointIntersectionState = CheckpointIntersectionState.Behind;
			}
			else {
				checkpointIntersectionState = CheckpointIntersectionState.Ahead;
			}

			return !(checkpointPreviousIntersectionState == checkpointIntersectionState);
		}

		/// <summary>
		/// Race
		/// </summary>
		private bool IsCheckpointOnAnotherWay(Vector3 position, RacingLineItem checkpointRacingLineItem, Checkpoint checkpoint) {
			// The offset is projected onto the checkpoint plane, so only the distance along the
			// plane is tested, not the distance through it.
			Vector3 planeProjectionPosition = (position - checkpointRacingLineItem.Position).ProjectOnPlane(checkpoint.Plane.normal);
			// The half-width is chosen on the side of the item where the projected offset lies. An
			// offset beyond that half-width means the user is crossing the plane on another way.
			float width = Vector3Extensions.DotProduct(planeProjectionPosition, checkpointRacingLineItem.UpCrossForward) > 0f ? checkpointRacingLineItem.TotalRightWidth : checkpointRacingLineItem.TotalLeftWidth;
			if (planeProjectionPosition.sqrMagnitude < width.Square()) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Race - Looping items may need to be considered.
		/// </summary>
		private bool IsCloseEnough(int itemIndex1, int itemIndex2, int range) {
			if (Mathf.Abs(itemIndex1 - itemIndex2) <= range) {
				return true;
			}

			if (_isRaceLooping) {
				int itemCount = _racingLine.ItemCount;
				// In a looping race, indices near the two ends are close across the seam. Example
				// with 100 items: 2 and 97 are 5 apart through the wrap, within a range of 10.
				if (Math.Min(MathHelper.PositiveModulo(itemIndex2 - itemIndex1, itemCount), MathHelper.PositiveModulo(itemIndex1 - itemIndex2, itemCount)) <= range) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Updates  <see cref="RacingLineAnalyzer"/> distance from <see cref="IRacingLineUser"/> position, and raises the appropriate events. 
		/// </summary>
		public bool TryUpdate(Vector3 position, float duration, bool stayOnItemSeries, bool isGoingBackInTime, float mainItemMaxLengthOffset = -1f) {
			if (_racingLine == null || !_racingLine.IsInitialized) {
				return false;
			}

			Vector3 direction = _user.Direction;
			// The search direction follows the velocity along the current item. It is flipped when
			// replaying back in time, so the search follows the replay direction.
			bool isForwardSearch = isGoingBackInTime ? Vector3.Dot(_nearestItem.Forward, _user.Velocity) < 0f : Vector3.Dot(_nearestItem.Forward, _user.Velocity) >= 0f;

			if (!TryUpdate(position, direction, stayOnItemSeries, isForwardSearch, mainItemMaxLengthOffset)) {
				return false;
			}

			// Race
			if (IsRaceFinished || isGoingBackInTime) {
				return true;
			}

			RacingLineItem mainItem = _nearestItem.MainItem;
			// Checkpoint closeness is compared on main-line item indices, so a user on a secondary
			// item is matched through its main item.
			int nearestRacingLineItemIndex = mainItem != null ? mainItem.Index : _nearestItem.Index;
			_duration = duration;

			Checkpoint checkpoint = null;
			Checkpoint nextCheckpoint;
			if (this.HasCrossedStartCheckpoint && TryGetCheckpoint(_previousCheckpointIndex, out checkpoint)) {
				KeyValuePair<float, RacingLineItem> checkpointData = _checkpointData[GetCheckpointArrayIndex(_previousCheckpointIndex)];
				RacingLineItem checkpointRacingLineItem = checkpointData.Value;

				// Return checkpoints are never crossed backwards. The closeness window reuses
				// CheckpointCrossedEventArgsStackSize (10 items) as its item range.
				if (!checkpoint.IsReturnCheckpoint && IsCloseEnough(nearestRacingLineItemIndex, checkpointRacingLineItem.Index, CheckpointCrossedEventArgsStackSize)) {
					float sign = Mathf.Sign(Vector3Extensions.DotProduct(checkpointRacingLineItem.Forward, checkpoint.Plane.normal));
					float frontDistance;
					float signedMinDistanceToCheckpoint = _user.GetSignedMinDistance(checkpoint.Plane, sign, out frontDistance);
					CheckpointIntersectionState checkpointIntersectionState;
					if (HasCheckpointIntersectionStateChanged(_previousCheckpointIntersectionState, signedMinDistanceToCheckpoint, out checkpointIntersectionState)) {
						// Count is used as an "out of range" marker, set when the user is too far
						// from the checkpoint or is on another way. The first state seen after
						// returning from Count is only recorded and raises nothing, so coming back
						// near a plane does not count as a crossing.
						if (_previousCheckpointIntersectionState != CheckpointIntersectionState.Count && checkpointIntersectionState == CheckpointIntersectionState.Behind) {
							// Going behind the previous checkpoint counts as crossing it backwards
							// only when the user passes within that checkpoint's width. Otherwise
							// the state is parked at Count.
							if (!IsCheckpointOnAnotherWay(position, checkpointRacingLineItem, checkpoint)) {
								float dotProductNormalVelocity = Vector3Extensions.DotProduct(_user.Velocity, checkpoint.Plane.normal);
								// The time since the plane was actually crossed is the front
								// distance divided by the speed along the plane normal. Example: 2
								// units past the plane at 20 units/s along the normal gives 0.1 s,
								// so the event time is duration - 0.1. Zero normal speed gives 0
								// and avoids a division by zero.
								float elapsedTime = dotProductNormalVelocity != 0f ? Mathf.Abs(frontDistance / dotProductNormalVelocity) : 0f;
								RaisePreviousCheckpointCrossedEvent(checkpointIntersectionState, duration, elapsedTime);
							}
							else {
								checkpointIntersectionState = CheckpointIntersectionState.Count;
							}
						}

						_previousCheckpointIntersectionState = checkpointIntersectionState;
					}
				}
				else {
					// Too far from the previous checkpoint's item, so its state is reset to Count.
					// Re-entering the window will then not fire.
					_previousCheckpointIntersectionState = CheckpointIntersectionState.Count;
				}
			}

			if (TryGetCheckpoint(_nextCheckpointIndex, out nextCheckpoint)) {
				KeyValuePair<float, RacingLineItem> checkpointData = _checkpointData[GetCheckpointArrayIndex(_nextCheckpointIndex)];
				RacingLineItem checkpointRacingLineItem = checkpointData.Value;

				if (IsCloseEnough(nearestRacingLineItemIndex, checkpointRacingLineItem.Index, CheckpointCrossedEventArgsStackSize)) {
					float sign = Mathf.Sign(Vector3Extensions.DotProduct(checkpointRacingLineItem.Forward, nextCheckpoint.Plane.normal));
					float frontDistance;
					float signedMinDistanceToNextCheckpoint = _user.GetSignedMinDistance(nextCheckpoint.Plane, sign, out frontDistance);
					CheckpointIntersectionState nextCheckpointIntersectionState;
					if (HasCheckpointIntersectionStateChanged(_nextCheckpointIntersectionState, signedMinDistanceToNextCheckpoint, out nextCheckpointIntersectionState)) {
						if (_nextCheckpointIntersectionState != CheckpointIntersectionState.Count) {
							float dotProductNormalVelocity = Vector3Extensions.DotProduct(_user.Velocity, nextCheckpoint.Plane.normal);
							float elapsedTime = dotProductNormalVelocity != 0f ? Mathf.Abs(frontDistance / dotProductNormalVelocity) : 0f;
							// Return checkpoints count on any state change and do not snap
							// _mainDistance to the checkpoint.
							if (nextCheckpoint.IsReturnCheckpoint) {
								RaiseNextCheckpointCrossedEvent(false, nextCheckpointIntersectionState, duration, elapsedTime);
							}
							else if ((nextCheckpointIntersectionState == CheckpointIntersectionState.Ahead || nextCheckpointIntersectionState == CheckpointIntersectionState.Intersection)) {
								RaiseNextCheckpointCrossedEvent(true, nextCheckpointIntersectionState, duration, elapsedTime);
								// Intersection is stored as Ahead, so moving from touching to
								// fully past the plane is not a second state change.
								nextCheckpointIntersectionState = CheckpointIntersectionState.Ahead;
							}
							else if (nextCheckpoint.IsEndCheckpoint) {
								RaiseNextCheckpointCrossedEvent(true, nextCheckpointIntersectionState, duration, elapsedTime);
							}
						}

						_nextCheckpointIntersectionState = nextCheckpointIntersectionState;
					}
				}
				else {
					_nextCheckpointIntersectionState = CheckpointIntersectionState.Count;
				}
			}

			return true;
		}

		/// <summary>
		/// Calculate distance to travel in 'anticipationTime' seconds, if moving at current velocity, 'minDistance' is the minimum.
		/// </summary>
		public float GetAnticipationDistance(float minDistance, float anticipationTime) {
			// The speed is signed along the nearest item's forward direction, so reversing gives a
			// negative value that the minimum then replaces.
			float velocity = Vector3.Dot(_nearestItem.Forward, _user.Velocity);
			return Mathf.Max(minDistance, velocity * anticipationTime);
		}

		/// <summary>
		/// Calculate distance to travel in 'anticipationTime' seconds, if moving at current speed, 'minDistance' is the minimum.
		/// </summary>
		public bool TryGetAnticipationDistance(float minDistance, float anticipationTime, out float anticipationDistance) {
			if (_nearestItem == null || _user == null) {
				anticipationDistance = minDistance;
				return false;
			}

			anticipationDistance = GetAnticipationDistance(minDistance, anticipationTime);
			return true;
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		private Vector3 _GetPosition(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float turnAbsMaxCurvatureRadius, out float tightestTurnDistance, out float tightestTurnMinSignedCurvatureRadius, out float tightestTurnMinSignedCurvatureRadiusDistance, out float maxNegativeSlopeRadius, out float maxNegativeSlopeRadiusDistance, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
			if (_user != null && 0f < extrapolationTime) {
				// If decelerating this can determine if we arrive before the turn.
				distance += GetAnticipationDistance(float.MinValue, extrapolationTime);
			}

			Vector3 position;

			Vector3 nearestPositionGoal = _nearestItem.GetPosition(coefficient, lateralDeviationCoefficient);
			float turnDistance = 0f;
			float planeDistance = 0f;

			tightestTurnDistance = 0f;
			tightestTurnMinSignedCurvatureRadius = float.MaxValue;
			tightestTurnMinSignedCurvatureRadiusDistance = 0f;
			maxNegativeSlopeRadius = float.MinValue;
			maxNegativeSlopeRadiusDistance = 0f;

			// The nearest item itself counts as the next braking point when it is one. Otherwise
			// the walk may set it.
			nextBrakingPointItem = _nearestItem.IsBrakingPoint ? _nearestItem : null;
			
			RacingLineItem nextRacingLineItem = _nearestItem.NextItem;
			// Case of the end of RacingLine.
			if (nextRacingLineItem == null) {
				item = _nearestItem;
				lerpCoefficient = 0f;
				return nearestPositionGoal;
			}

			nearestPositionGoal = Vector3.Lerp(nearestPositionGoal, nextRacingLineItem.GetPosition(coefficient, lateralDeviationCoefficient), lerpCoefficient);

			// The look-ahead distance is clamped to ±10000 before walking the items.
			distance = Mathf.Clamp(distance, -10000f, 10000f);
			// A lerp of 1 means the position is on the next item, so the walk starts there with a
			// lerp of 0.
			if (lerpCoefficient == 1f) {
				lerpCoefficient = 0f;
				position = nextRacingLineItem.GetPositionRec(nearestPositionGoal, distance, distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, ref turnDistance, ref planeDistance, ref tightestTurnDistance, ref tightestTurnMinSignedCurvatureRadius, ref tightestTurnMinSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, 0);
			}
			else {
				position = _nearestItem.GetPositionRec(nearestPositionGoal, distance, distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, ref turnDistance, ref planeDistance, ref tightestTurnDistance, ref tightestTurnMinSignedCurvatureRadius, ref tightestTurnMinSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, 0);
			}

			return position;
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		public bool TryGetData(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float turnAbsMaxCurvatureRadius, out float tightestTurnDistance, out float tightestTurnMinSignedCurvatureRadius, out float tightestTurnMinSignedCurvatureRadiusDistance, out float maxNegativeSlopeRadius, out float maxNegativeSlopeRadiusDistance, out Vector3 position, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
			if (!HasNearestItem) {
				tightestTurnDistance = 0f;
				tightestTurnMinSignedCurvatureRadius = float.MaxValue;
				tightestTurnMinSignedCurvatureRadiusDistance = 0f;
				maxNegativeSlopeRadius = float.MinValue;
				maxNegativeSlopeRadiusDistance = 0f;
				position = Vector3.zero;
				item = null;
				lerpCoefficient = -1f;
				nextBrakingPointItem = null;
				return false;
			}

			position = _GetPosition(extrapolationTime, ref distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, out tightestTurnDistance, out tightestTurnMinSignedCurvatureRadius, out tightestTurnMinSignedCurvatureRadiusDistance, out maxNegativeSlopeRadius, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, out nextBrakingPointItem);
			return true;
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		public bool TryGetData(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float turnAbsMaxCurvatureRadius, out float tightestTurnDistance, out float tightestTurnMinSignedCurvatureRadius, out float tightestTurnMinSignedCurvatureRadiusDistance, out float maxNegativeSlopeRadius, out float maxNegativeSlopeRadiusDistance, out Vector3 position, out RacingLineItem item, out RacingLineItem nextBrakingPointItem) {
			float lerpCoefficient = _nearestPositionLerpCoefficient;
			return TryGetData(extrapolationTime, ref distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, out tightestTurnDistance, out tightestTurnMinSignedCurvatureRadius, out tightestTurnMinSignedCurvatureRadiusDistance, out maxNegativeSlopeRadius, out maxNegativeSlopeRadiusDistance, out position, out item, ref lerpCoefficient, out nextBrakingPointItem);
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		public bool TryGetData(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, out Vector3 position, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
			if (!HasNearestItem) {
				position = Vector3.zero;
				item = null;
				lerpCoefficient = -1f;
				nextBrakingPointItem = null;
				return false;
			}

			float turnAbsMaxCurvatureRadius = 0f;
			float minDistanceToConsiderCurvature = 0f;
			float tightestTurnDistance;
			float tightestTurnMinSignedCurvatureRadius;
			float tightestTurnMinSignedCurvatureRadiusDistance;
			float maxNegativeSlopeRadius;
			float maxNegativeSlopeRadiusDistance;
			position = _GetPosition(extrapolationTime, ref distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, out tightestTurnDistance, out tightestTurnMinSignedCurvatureRadius, out tightestTurnMinSignedCurvatureRadiusDistance, out maxNegativeSlopeRadius, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, out nextBrakingPointItem);
			// A NaN position from the walk is reported as failure.
			if (float.IsNaN(position.x)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		public bool TryGetData(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, out Vector3 position, out RacingLineItem item, out RacingLineItem nextBrakingPointItem) {
			float lerpCoefficient = _nearestPositionLerpCoefficient;
			return TryGetData(extrapolationTime, ref distance, coefficient, lateralDeviationCoefficient, out position, out item, ref lerpCoefficient, out nextBrakingPointItem);
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		public bool TryGetData(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, out Vector3 position, out RacingLineItem nextBrakingPointItem) {
			if (!HasNearestItem) {
				position = Vector3.zero;
				nextBrakingPointItem = null;
				return false;
			}

			float turnAbsMaxCurvatureRadius = 0f;
			float minDistanceToConsiderCurvature = 0f;
			float tightestTurnDistance;
			float tightestTurnMinSignedCurvatureRadius;
			float tightestTurnMinSignedCurvatureRadiusDistance;
			float maxNegativeSlopeRadius;
			float maxNegativeSlopeRadiusDistance;
			RacingLineItem item;
			float lerpCoefficient = _nearestPositionLerpCoefficient;
			position = _GetPosition(extrapolationTime, ref distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, out tightestTurnDistance, out tightestTurnMinSignedCurvatureRadius, out tightestTurnMinSignedCurvatureRadiusDistance, out maxNegativeSlopeRadius, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, out nextBrakingPointItem);
			return true;
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		private Vector3 _GetPosition(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out float minAbsCurvatureRadiusDistance, out float maxNegativeSlopeRadiusDistance, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
			if (_user != null && 0f < extrapolationTime) {
				// If decelerating this can determine if we arrive before the turn.
				distance += GetAnticipationDistance(float.MinValue, extrapolationTime);
			}

			Vector3 position;

			Vector3 nearestPositionGoal = _nearestItem.GetPosition(coefficient, lateralDeviationCoefficient);

			minAbsCurvatureRadiusDistance = 0f;
			maxNegativeSlopeRadiusDistance = 0f;

			nextBrakingPointItem = _nearestItem.IsBrakingPoint ? _nearestItem : null;

			RacingLineItem nextRacingLineItem = _nearestItem.NextItem;
			// Case of the end of RacingLine.
			if (nextRacingLineItem == null) {
				item = _nearestItem;
				lerpCoefficient = 0f;
				return nearestPositionGoal;
			}

			nearestPositionGoal = Vector3.Lerp(nearestPositionGoal, nextRacingLineItem.GetPosition(coefficient, lateralDeviationCoefficient), lerpCoefficient);

			distance = Mathf.Clamp(distance, -10000f, 10000f);
			// A lerp of 1 means the position is on the next item, so the walk starts there with a
			// lerp of 0.
			if (lerpCoefficient == 1f) {
				lerpCoefficient = 0f;
				position = nextRacingLineItem.GetPositionRec(nearestPositionGoal, distance, distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem);
			}
			else {
				position = _nearestItem.GetPositionRec(nearestPositionGoal, distance, distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem);
			}

			return position;
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		public bool TryGetData(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out float minAbsCurvatureRadiusDistance, out float maxNegativeSlopeRadiusDistance, out Vector3 position, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
			if (!HasNearestItem) {
				minAbsCurvatureRadiusDistance = 0f;
				maxNegativeSlopeRadiusDistance = 0f;
				position = Vector3.zero;
				item = null;
				lerpCoefficient = -1f;
				nextBrakingPointItem = null;
				return false;
			}

			position = _GetPosition(extrapolationTime, ref distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, out nextBrakingPointItem);
			return true;
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		public bool TryGetData(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out float minAbsCurvatureRadiusDistance, out float maxNegativeSlopeRadiusDistance, out Vector3 position, out RacingLineItem item, out RacingLineItem nextBrakingPointItem) {
			float lerpCoefficient = _nearestPositionLerpCoefficient;
			return TryGetData(extrapolationTime, ref distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out position, out item, ref lerpCoefficient, out nextBrakingPointItem);
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		public bool TryGetData(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out Vector3 position, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
			if (!HasNearestItem) {
				position = Vector3.zero;
				item = null;
				lerpCoefficient = -1f;
				nextBrakingPointItem = null;
				return false;
			}

			float minAbsCurvatureRadiusDistance;
			float maxNegativeSlopeRadiusDistance;
			position = _GetPosition(extrapolationTime, ref distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, out nextBrakingPointItem);
			return true;
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		public bool TryGetData(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out Vector3 position, out RacingLineItem item, out RacingLineItem nextBrakingPointItem) {
			float lerpCoefficient = _nearestPositionLerpCoefficient;
			return TryGetData(extrapolationTime, ref distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out position, out item, ref lerpCoefficient, out nextBrakingPointItem);
		}

		/// <summary>
		/// Warning: distance can be altered by anticipation time.
		/// </summary>
		public bool TryGetData(float extrapolationTime, ref float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out Vector3 position, out RacingLineItem nextBrakingPointItem) {
			if (!HasNearestItem) {
				position = Vector3.zero;
				nextBrakingPointItem = null;
				return false;
			}

			float minAbsCurvatureRadiusDistance;
			float maxNegativeSlopeRadiusDistance;
			RacingLineItem item;
			float lerpCoefficient = _nearestPositionLerpCoefficient;
			position = _GetPosition(extrapolationTime, ref distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, out nextBrakingPointItem);
			return true;
		}

		/// <summary>
		/// Only returns turns with a minimum length of 'minLenth'.
		/// </summary>
		public bool TryGetNextTurn(float minDistance, float absMinAngleInDeg, float absMaxCurvatureRadius, out RacingLineTurn turn, ref List<RacingLineItem> items) {
			if (!HasNearestItem) {
				turn = RacingLineTurn.Null;
				return false;
			}

			RacingLineItem startItem, endItem;
			float mainDistance, distance;
			float absMaxRadius;
			RacingLineItem minAbsMaxRadiusItem;
			bool isFinishingLine;
			// The search starts from the previous item, so a turn already begun is still returned.
			if (!_nearestItem.TryGetNextTurn(_nearestItem.PreviousItem, minDistance, absMinAngleInDeg, absMaxCurvatureRadius, out startItem, out endItem, out mainDistance, out distance, out absMaxRadius, out minAbsMaxRadiusItem, ref items, out isFinishingLine)) {
				turn = RacingLineTurn.Null;
				return false;
			}

			turn = new RacingLineTurn(startItem, endItem, mainDistance, distance, absMaxRadius, minAbsMaxRadiusItem, items);
			return true;
		}

		/// <summary>
		/// Returns the next turns with a minimum length of 'minLength'.
		/// </summary>
		public bool TryGetTurns(float minLength, float absMinAngleInDeg, float absMaxCurvatureRadius, ref List<RacingLineTurn> turns, ref List<RacingLineItem> items, float maxTotalLength = float.MaxValue) {
			if (!HasNearestItem) {
				turns = null;
				return false;
			}

			return _nearestItem.TryGetTurns(_nearestItem.PreviousItem, minLength, absMinAngleInDeg, absMaxCurvatureRadius, ref turns, ref items, maxTotalLength);
		}

		/// <summary>
		/// Returns the user's distance to the origin of the <see cref="RacingLine"/> from <see cref="NearestItem"/>. If it doesn't find an item, returns -1.
		/// </summary>
		public float GetNearestItemDistanceFromOrigin() {
			if (_nearestItem == null) {
				return -1f;
			}

			// This adds the straight distance from the nearest item to the main nearest position,
			// not a distance along the curve.
			return _nearestItem.Distance + (_mainItemNearestPosition - _nearestItem.Position).magnitude;
		}

		/// <summary>
		/// Computes the interpolated position between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public bool TryGetInterpolatedPosition(RacingLineItem nearestItem, float coefficient, float lateralDeviationCoefficient, float lerpCoefficient, out Vector3 interpolatedPosition) {
			RacingLineItem nextItem = nearestItem.NextItem;
			if (nextItem == null) {
				interpolatedPosition = Vector3.zero;
				return false;
			}
			else {
				interpolatedPosition = Vector3.Lerp(nearestItem.GetPosition(coefficient, lateralDeviationCoefficient), nextItem.GetPosition(coefficient, lateralDeviationCoefficient), lerpCoefficient);
				return true;
			}
		}

		/// <summary>
		/// Computes the interpolated position between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public bool TryGetInterpolatedPosition(out Vector3 interpolatedPosition) {
			return TryGetInterpolatedPosition(_nearestItem, _coefficient, _lateralDeviationCoefficient, _nearestPositionLerpCoefficient, out interpolatedPosition);
		}

		private float GetInterpolatedCoefficientFromPosition(RacingLineItem nearestItem, float lerpCoefficient, Vector3 position) {
			Vector3 interpolatedEffectiveLeftPosition = GetInterpolatedEffectiveLeftPosition(nearestItem, lerpCoefficient);
			Vector3 interpolatedRight = GetInterpolatedRight(nearestItem, lerpCoefficient);
			float interpolatedEffectiveWidth = GetInterpolatedEffectiveWidth(nearestItem, lerpCoefficient);
			// Gives the position across the effective width as a fraction, measured from the left
			// edge. Example: 2.5 right of the left edge with a width of 10 gives 0.25. A zero
			// width divides by zero.
			return Vector3Extensions.DotProduct(position - interpolatedEffectiveLeftPosition, interpolatedRight) / interpolatedEffectiveWidth;
		}

		/// <summary>
		/// Moves the position between nearestItem and its nextItem to the same coefficient (not the lerp coefficient).
		/// </summary>
		public bool TrySetInterpolatedPosition(RacingLineItem nearestItem, float lerpCoefficient, Vector3 position) {
			RacingLineItem nextItem = nearestItem.NextItem;
			if (nextItem == null) {
				return false;
			}

			float coefficient = GetInterpolatedCoefficient(nearestItem, lerpCoefficient);
			// Shifts both end items by the same amount, so the line passes through the position at
			// this lerp. This changes the shared items, which affects every user of the line.
			float offset = GetInterpolatedCoefficientFromPosition(nearestItem, lerpCoefficient, position) - coefficient;
			nearestItem.Coefficient += offset;
			nextItem.Coefficient += offset;
			return true;
		}

		/// <summary>
		/// Gets the interpolated coefficients between nearestItem and its next item with the lerp coefficient.
		/// </summary>
		public float GetInterpolatedCoefficient(RacingLineItem nearestItem, float lerpCoefficient) {
			// Requires a next item, which is not checked here. The same applies to the other
			// non-Try interpolation getters.
			return Mathf.Lerp(nearestItem.Coefficient, nearestItem.NextItem.Coefficient, lerpCoefficient);
		}

		/// <summary>
		/// Gets the interpolated coefficients between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public float GetInterpolatedCoefficient() {
			return GetInterpolatedCoefficient(_nearestItem, _nearestPositionLerpCoefficient);
		}

		/// <summary>
		/// Gets the interpolated distances between item and its next item with the lerp coefficient, with looping.
		/// </summary>
		public float GetInterpolatedDistance(RacingLineItem item, float lerpCoefficient, float raceLapLength) {
			float distance = item.Distance;
			float nextDistance = item.NextItem.Distance;
			// A looping line's distance drops back at the seam. Adding the lap length keeps the
			// interpolation increasing. Example: 980 to 20 with a lap of 1000 gives 980 to 1020,
			// and 0.5 gives 1000.
			if (nextDistance < distance) {
				nextDistance += raceLapLength;
			}

			return Mathf.Lerp(distance, nextDistance, lerpCoefficient);
		}

		/// <summary>
		/// Gets the interpolated distances between <see cref="NearestItem"/> and its next item with the lerp coefficient, with looping.
		/// </summary>
		public float GetInterpolatedDistance(float raceLapLength) {
			return GetInterpolatedDistance(_nearestItem, _nearestPositionLerpCoefficient, raceLapLength);
		}

		/// <summary>
		/// Computes the interpolated effective left position between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public Vector3 GetInterpolatedEffectiveLeftPosition(RacingLineItem nearestItem, float lerpCoefficient) {
			return Vector3.Lerp(nearestItem.EffectiveLeftPosition, nearestItem.NextItem.EffectiveLeftPosition, lerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated effective left position between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public Vector3 GetInterpolatedEffectiveLeftPosition() {
			return GetInterpolatedEffectiveLeftPosition(_nearestItem, _nearestPositionLerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated effective right position between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public Vector3 GetInterpolatedEffectiveRightPosition(RacingLineItem nearestItem, float lerpCoefficient) {
			return Vector3.Lerp(nearestItem.EffectiveRightPosition, nearestItem.NextItem.EffectiveRightPosition, lerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated effective right position between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public Vector3 GetInterpolatedEffectiveRightPosition() {
			return GetInterpolatedEffectiveRightPosition(_nearestItem, _nearestPositionLerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated width between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public float GetInterpolatedEffectiveWidth(RacingLineItem nearestItem, float lerpCoefficient) {
			return Mathf.Lerp(nearestItem.EffectiveWidth, nearestItem.NextItem.EffectiveWidth, lerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated width between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public float GetInterpolatedEffectiveWidth() {
			return GetInterpolatedEffectiveWidth(_nearestItem, _nearestPositionLerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated Right between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public Vector3 GetInterpolatedRight(RacingLineItem nearestItem, float lerpCoefficient) {
			// Lerped unit vectors get shorter between their ends, so the result is renormalized.
			return Vector3.Lerp(nearestItem.Right, nearestItem.NextItem.Right, lerpCoefficient).normalized;
		}

		/// <summary>
		/// Computes the interpolated Right between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public Vector3 GetInterpolatedRight() {
			return GetInterpolatedRight(_nearestItem, _nearestPositionLerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated Right between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public bool TryGetInterpolatedRight(RacingLineItem nearestItem, float nearestPositionLerpCoefficient, out Vector3 interpolatedRight) {
			RacingLineItem nextItem = nearestItem.NextItem;
			if (nextItem == null) {
				interpolatedRight = Vector3.zero;
				return false;
			}
			else if (nextItem.NextItem == null) {
				interpolatedRight = nearestItem.Right;
				return true;
			}
			else {
				interpolatedRight = Vector3.Lerp(nearestItem.Right, nextItem.Right, nearestPositionLerpCoefficient).normalized;
				return true;
			}
		}

		/// <summary>
		/// Computes the interpolated Right between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public bool TryGetInterpolatedRight(out Vector3 interpolatedRight) {
			return TryGetInterpolatedRight(_nearestItem, _nearestPositionLerpCoefficient, out interpolatedRight);
		}

		/// <summary>
		/// Computes the interpolated Up between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public Vector3 GetInterpolatedUp(RacingLineItem nearestItem, float lerpCoefficient) {
			return Vector3.Lerp(nearestItem.Up, nearestItem.NextItem.Up, lerpCoefficient).normalized;
		}

		/// <summary>
		/// Computes the interpolated Up between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public Vector3 GetInterpolatedUp() {
			return GetInterpolatedUp(_nearestItem, _nearestPositionLerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated Up between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public bool TryGetInterpolatedUp(RacingLineItem nearestItem, float lerpCoefficient, out Vector3 interpolatedUp) {
			RacingLineItem nextItem = nearestItem.NextItem;
			if (nextItem == null) {
				interpolatedUp = Vector3.zero;
				return false;
			}
			else if (nextItem.NextItem == null) {
				interpolatedUp = nearestItem.Up;
				return true;
			}
			else {
				interpolatedUp = Vector3.Lerp(nearestItem.Up, nextItem.Up, lerpCoefficient).normalized;
				return true;
			}
		}

		/// <summary>
		/// Computes the interpolated Up between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public bool TryGetInterpolatedUp(out Vector3 interpolatedUp) {
			return TryGetInterpolatedUp(_nearestItem, _nearestPositionLerpCoefficient, out interpolatedUp);
		}

		/// <summary>
		/// Computes the interpolated Forward between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public Vector3 GetInterpolatedForward(RacingLineItem nearestItem, float lerpCoefficient) {
			return Vector3.Lerp(nearestItem.Forward, nearestItem.NextItem.Forward, lerpCoefficient).normalized;
		}
		
		/// <summary>
		/// Computes the interpolated Forward between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public Vector3 GetInterpolatedForward() {
			return GetInterpolatedForward(_nearestItem, _nearestPositionLerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated Forward between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public bool TryGetInterpolatedForward(RacingLineItem nearestItem, float lerpCoefficient, out Vector3 interpolatedForward) {
			RacingLineItem nextItem = nearestItem.NextItem;
			if (nextItem == null) {
				interpolatedForward = Vector3.zero;
				return false;
			}
			else if (nextItem.NextItem == null) {
				interpolatedForward = nearestItem.Forward;
				return true;
			}
			else {
				interpolatedForward = Vector3.Lerp(nearestItem.Forward, nextItem.Forward, lerpCoefficient).normalized;
				return true;
			}
		}

		/// <summary>
		/// Computes the interpolated Forward between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public bool TryGetInterpolatedForward(out Vector3 interpolatedForward) {
			return TryGetInterpolatedForward(_nearestItem, _nearestPositionLerpCoefficient, out interpolatedForward);
		}

		/// <summary>
		/// Computes the interpolated CurvatureRadius between nearestItem and its nextItem with the lerp coefficient.
		/// </summary>
		public float GetInterpolatedCurvatureRadius(RacingLineItem nearestItem, float lerpCoefficient) {
			return Mathf.Lerp(nearestItem.CurvatureRadius, nearestItem.NextItem.CurvatureRadius, lerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated CurvatureRadius between <see cref="NearestItem"/> and its next item with the lerp coefficient.
		/// </summary>
		public float GetInterpolatedCurvatureRadius() {
			return GetInterpolatedCurvatureRadius(_nearestItem, _nearestPositionLerpCoefficient);
		}

		/// <summary>
		/// Computes the interpolated position, right, forward between nearestItem and its next item with the lerp coefficient and returns if the computation is successful.
		/// </summary>
		public bool TryGetInterpolatedTransform(RacingLineItem nearestItem, float coefficient, float lateralDeviationCoefficient, float lerpCoefficient, out Vector3 interpolatedPosition, out Vector3 interpolatedUp, out Vector3 interpolatedForward) {
			RacingLineItem nextItem = nearestItem.NextItem;
			if (nextItem == null) {
				interpolatedPosition = Vector3.zero;
				interpolatedUp = Vector3.zero;
				interpolatedForward = Vector3.zero;
				return false;
			}
			else {
				interpolatedPosition = Vector3.Lerp(nearestItem.GetPosition(coefficient, lateralDeviationCoefficient), nextItem.GetPosition(coefficient, lateralDeviationCoefficient), lerpCoefficient);
				if (nextItem.NextItem == null) {
					interpolatedUp = nearestItem.Up;
					interpolatedForward = nearestItem.Forward;
				}
				else {
					interpolatedUp = Vector3.Lerp(nearestItem.Up, nextItem.Up, lerpCoefficient).normalized;
					interpolatedForward = Vector3.Lerp(nearestItem.Forward, nextItem.Forward, lerpCoefficient).normalized;
				}
				return true;
			}
		}

		/// <summary>
		/// Computes the interpolated position, right, forward between the nearest item and its next item with the lerp coefficient and returns if the computation is successful.
		/// </summary>
		public bool TryGetInterpolatedTransform(out Vector3 interpolatedPosition, out Vector3 interpolatedUp, out Vector3 interpolatedForward) {
			return TryGetInterpolatedTransform(_nearestItem, _coefficient, _lateralDeviationCoefficient, _nearestPositionLerpCoefficient, out interpolatedPosition, out interpolatedUp, out interpolatedForward);
		}

		public bool TryGetInterpolatedTransform(Vector3 position, bool stayOnItemSeries, bool isForwardSearch, float mainItemMaxLengthOffset, out RacingLineItem nearestItem, out Vector3 interpolatedPosition, out Vector3 interpolatedUp, out Vector3 interpolatedForward, out float interpolatedPositionLerpCoefficient) {
			bool isOnWrongWay = _isOnWrongWay;
			bool mainItemOnWrongWay;
			Vector3 mainItemNearestPosition = _mainItemNearestPosition;
			Vector3 mainItemNearestPositionFromPosition;
			float mainItemNearestLengthOffset;
			float mainItemNearestPositionLerpCoefficient;
			Vector3 nearestPosition = _nearestPosition;
			float nearestLengthOffset;
			float nearestPositionLerpCoefficient;
			float coefficient;
			float lateralDeviationCoefficient;
			float signedWidth;
			if (!_nearestItem.TryGetNearestPosition(position, Vector3.zero, false, stayOnItemSeries, isForwardSearch, isOnWrongWay, out mainItemOnWrongWay, mainItemMaxLengthOffset, mainItemNearestPosition, out mainItemNearestPositionFromPosition, out mainItemNearestLengthOffset, out mainItemNearestPositionLerpCoefficient, nearestPosition, out nearestItem, out interpolatedPosition, out nearestLengthOffset, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, false)) {
				// The flipped direction is kept, although only the success of the search is used
				// afterwards.
				isForwardSearch = !isForwardSearch;
				if (!_nearestItem.TryGetNearestPosition(position, Vector3.zero, false, stayOnItemSeries, isForwardSearch, isOnWrongWay, out mainItemOnWrongWay, mainItemMaxLengthOffset, mainItemNearestPosition, out mainItemNearestPositionFromPosition, out mainItemNearestLengthOffset, out mainItemNearestPositionLerpCoefficient, nearestPosition, out nearestItem, out interpolatedPosition, out nearestLengthOffset, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, false)) {
					interpolatedPosition = Vector3.zero;
					interpolatedUp = Vector3.zero;
					interpolatedForward = Vector3.zero;
					interpolatedPositionLerpCoefficient = 0f;
					return false;
				}
			}

			RacingLineItem nextNearestItem = nearestItem.NextItem;
			if (nextNearestItem == null) {
				interpolatedUp = Vector3.zero;
				interpolatedForward = Vector3.zero;
				interpolatedPositionLerpCoefficient = 0f;
				return false;
			}
			else if (nextNearestItem.NextItem == null) {
				interpolatedUp = nearestItem.Up;
				interpolatedForward = nearestItem.Forward;
				interpolatedPositionLerpCoefficient = 0f;
				return true;
			}
			else {
				interpolatedUp = Vector3.Lerp(nearestItem.Up, nextNearestItem.Up, nearestPositionLerpCoefficient).normalized;
				interpolatedForward = Vector3.Lerp(nearestItem.Forward, nextNearestItem.Forward, nearestPositionLerpCoefficient).normalized;
				interpolatedPositionLerpCoefficient = nearestPositionLerpCoefficient;
				return true;
			}
		}

		public bool TryGetInterpolatedTransform(Vector3 position, bool stayOnItemSeries, bool isForwardSearch, float mainItemMaxLengthOffset, float coefficient, float lateralDeviationCoefficient, out RacingLineItem nearestItem, out Vector3 interpolatedPosition, out Vector3 interpolatedUp, out Vector3 interpolatedForward) {
			float interpolatedPositionLerpCoefficient;
			if (!TryGetInterpolatedTransform(position, stayOnItemSeries, isForwardSearch, mainItemMaxLengthOffset, out nearestItem, out interpolatedPosition, out interpolatedUp, out interpolatedForward, out interpolatedPositionLerpCoefficient)) {
				return false;
			}

			// The position is recomputed with the requested lateral coefficients, replacing the
			// one from the search.
			return TryGetInterpolatedPosition(nearestItem, coefficient, lateralDeviationCoefficient, interpolatedPositionLerpCoefficient, out interpolatedPosition);
		}

		public bool TryGetInterpolatedTransform(Vector3 position, bool stayOnItemSeries, bool isForwardSearch, float mainItemMaxLengthOffset, out RacingLineItem nearestItem, out Vector3 interpolatedPosition, out Vector3 interpolatedUp, out Vector3 interpolatedForward) {
			return TryGetInterpolatedTransform(position, stayOnItemSeries, isForwardSearch, mainItemMaxLengthOffset, _coefficient, _lateralDeviationCoefficient, out nearestItem, out interpolatedPosition, out interpolatedUp, out interpolatedForward);
		}

		private void GetWallDistances(RacingLineItem item, out float leftWallDistance, out float rightWallDistance, bool clampNegativeToZero = true) {
			RacingLineItem nextItem = item.NextItem;
			// Case of the end of RacingLine.
			if (nextItem == null) {
				Vector3 itemRight = item.Right;
				// Clearance is measured from the user's farthest point towards each side to that
				// side's extreme edge, along Right. A negative value means the user is past that
				// edge. It is clamped to 0 unless clampNegativeToZero is false.
				leftWallDistance = Mathf.Max(clampNegativeToZero ? 0f : float.MinValue, Vector3Extensions.DotProduct(_user.GetFarthestPosition(-itemRight) - item.ExtremeLeftPosition, itemRight));
				rightWallDistance = Mathf.Max(clampNegativeToZero ? 0f : float.MinValue, Vector3Extensions.DotProduct(item.ExtremeRightPosition - _user.GetFarthestPosition(itemRight), itemRight));
			}
			else {
				// The edges are blended with the current nearest lerp, even when the item is not
				// the nearest item.
				Vector3 itemRight = Vector3.Lerp(item.Right, nextItem.Right, _nearestPositionLerpCoefficient).normalized;
				Vector3 itemExtremeLeftPosition = Vector3.Lerp(item.ExtremeLeftPosition, nextItem.ExtremeLeftPosition, _nearestPositionLerpCoefficient);
				Vector3 itemExtremeRightPosition = Vector3.Lerp(item.ExtremeRightPosition, nextItem.ExtremeRightPosition, _nearestPositionLerpCoefficient);
				leftWallDistance = Mathf.Max(clampNegativeToZero ? 0f : float.MinValue, Vector3Extensions.DotProduct(_user.GetFarthestPosition(-itemRight) - itemExtremeLeftPosition, itemRight));
				rightWallDistance = Mathf.Max(clampNegativeToZero ? 0f : float.MinValue, Vector3Extensions.DotProduct(itemExtremeRightPosition - _user.GetFarthestPosition(itemRight), itemRight));
			}
		}

		/// <summary>
		/// Returns the minimal wall distances knowing that distances respectively returns zero if the user position is outside left or right wall.
		/// </summary>
		public void GetWallDistances(int itemCount, out float leftWallDistance, out float rightWallDistance, bool clampNegativeToZero = true) {
			// If itemCount is 0 or there is no nearest item, both outputs stay float.MaxValue.
			leftWallDistance = float.MaxValue;
			rightWallDistance = float.MaxValue;

			RacingLineItem item = _nearestItem;
			for (int index = 0; index < itemCount; ++index) {
				// The search stops at the end of the line, keeping the minimum found so far.
				if (item == null) {
					return;
				}

				float itemLeftWallDistance;
				float itemRightWallDistance;
				GetWallDistances(item, out itemLeftWallDistance, out itemRightWallDistance, clampNegativeToZero);
				leftWallDistance = Math.Min(leftWallDistance, itemLeftWallDistance);
				rightWallDistance = Math.Min(rightWallDistance, itemRightWallDistance);

				item = item.NextItem;
			}
		}

		/// <summary>
		/// Returns the minimal left or right wall distance respectively considering clamping for distances, respectively below zero to zero if the user position is outside left of right wall.
		/// </summary>
		public float GetMinWallDistance(RacingLineItem item) {
			float leftWallDistance;
			float rightWallDistance;
			GetWallDistances(item, out leftWallDistance, out rightWallDistance, true);
			return Mathf.Min(leftWallDistance, rightWallDistance);
		}

		/// <summary>
		/// Returns user's lateral deviation from nearestItem.
		/// </summary>
		public float GetLateralDeviation(Vector3 position) {
			return Vector3Extensions.DotProduct(position - _nearestItem.Position, _nearestItem.Right);
		}

		/// <summary>
		/// Returns lateral deviation from user's position for item.
		/// </summary>
		public float GetLateralDeviation(RacingLineItem item, Vector3 position) {
			return Vector3Extensions.DotProduct(position - item.Position, item.Right);
		}

		/// <summary>
		/// Returns lateral deviation from user's position for item and lerp coefficient.
		/// </summary>
		public float GetInterpolatedLateralDeviation(RacingLineItem item, float lerpCoefficient, Vector3 position) {
			return item.GetLateralDeviation(position, lerpCoefficient);
		}

		private float GetMainDistanceOffset(Vector3 position, Vector3 direction, bool rejectReversedItem, bool stayOnItemSeries, bool isForwardSearch, float mainItemMaxLengthOffset, ref RacingLineItem previousNearestItem, ref Vector3 mainItemPreviousNearestPosition) {
			float oldNearestLengthOffset;

			bool isOnWrongWay;
			Vector3 mainItemNearestPositionFromPosition;
			Vector3 oldMainItemNearestPosition = mainItemPreviousNearestPosition;
			Vector3 oldNearestPosition;
			float mainItemNearestLengthOffsetFromPosition;
			float oldMainItemNearestPositionLerpCoefficient;
			float oldNearestPositionLerpCoefficient;
			float coefficient;
			float lateralDeviationCoefficient;
			float signedWidth;
			RacingLineItem nearestItem;
			// If the search within the width limit fails, it is repeated without the limit. The
			// result of that second search is not checked.
			if (!previousNearestItem.TryGetNearestPosition(position, direction, rejectReversedItem, stayOnItemSeries, isForwardSearch, false, out isOnWrongWay, mainItemMaxLengthOffset, mainItemPreviousNearestPosition, out mainItemNearestPositionFromPosition, out mainItemNearestLengthOffsetFromPosition, out oldMainItemNearestPositionLerpCoefficient, oldMainItemNearestPosition, out nearestItem, out oldNearestPosition, out oldNearestLengthOffset, out oldNearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth)) {
				previousNearestItem.TryGetNearestPosition(position, direction, rejectReversedItem, stayOnItemSeries, isForwardSearch, false, out isOnWrongWay, mainItemMaxLengthOffset, mainItemPreviousNearestPosition, out mainItemNearestPositionFromPosition, out mainItemNearestLengthOffsetFromPosition, out oldMainItemNearestPositionLerpCoefficient, oldMainItemNearestPosition, out nearestItem, out oldNearestPosition, out oldNearestLengthOffset, out oldNearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, false);
			}
			// The caller's cursor moves to the main item found, so successive calls chain along
			// the main line.
			previousNearestItem = nearestItem.MainItem != null ? nearestItem.MainItem : nearestItem;
			mainItemPreviousNearestPosition = mainItemNearestPositionFromPosition;
			return mainItemNearestLengthOffsetFromPosition;
		}

		public float GetMainDistanceOffset(Vector3 position, ref RacingLineItem previousNearestItem, ref Vector3 mainItemPreviousNearestPosition) {
			// Uses a forward search over up to 10000 units with no direction, for measuring
			// between fixed points such as checkpoints.
			return GetMainDistanceOffset(position, Vector3.zero, false, _stayOnInitialItemSeries, true, 10000f, ref previousNearestItem, ref mainItemPreviousNearestPosition);
		}

		private  float GetCheckpointMainDistanceOffset(Checkpoint checkpoint, ref RacingLineItem previousNearestItem, ref Vector3 mainItemPreviousNearestPosition) {
			return GetMainDistanceOffset(checkpoint.Position, ref previousNearestItem, ref mainItemPreviousNearestPosition);
		}

		/// <summary>
		/// Race Leave the initial RaceRanking unchanged.
		/// </summary>
		private bool TryInitializeRaceData() {
			if (NoCheckpoint) {
				// Without checkpoints, the race values go back to their defaults: a 10000 lap
				// length and an unbounded race distance.
				_raceLapLastCheckpointIndex = int.MinValue;
				_checkpointData = null;
				_raceLapLength = 10000f;
				_raceMaxMainDistance = float.MaxValue;
				return false;
			}

			// Done on initialization, not on restart:
			Checkpoint checkpoint = _checkpoints[0];
			RacingLineItem previousItem = NearestMainItem;
			Vector3 previousPosition = _nearestPosition;
			float checkpointMainDistanceOffset = GetCheckpointMainDistanceOffset(checkpoint, ref previousItem, ref previousPosition);
			// A user 30 units before checkpoint 0 starts at main distance -30 and reaches 0 when
			// crossing it.
			_initialDistance = -checkpointMainDistanceOffset;
			_mainDistance = _initialDistance;
			_distance = _initialDistance;

			// Race
			_raceLapIndex = _raceLapIndexBegin;

			List<KeyValuePair<float, RacingLineItem>> checkpointData = new List<KeyValuePair<float, RacingLineItem>>();
			float mainItemDistance = 0f;
			// Checkpoint distances are measured from checkpoint 0, which sits at key 0. That is
			// why _initialDistance is the negative offset from the user to checkpoint 0.
			checkpointData.Add(new KeyValuePair<float, RacingLineItem>(mainItemDistance, previousItem));
			for (int index = 1; index < _checkpoints.Length; ++index) {
				Checkpoint nextCheckpoint = _checkpoints[index];
				// Each offset is taken from the previous checkpoint's item and position, and
				// previousItem/previousPosition are advanced by ref. The checkpoints must
				// therefore be processed in race order, because the keys accumulate.
				mainItemDistance += GetCheckpointMainDistanceOffset(nextCheckpoint, ref previousItem, ref previousPosition);
				checkpointData.Add(new KeyValuePair<float, RacingLineItem>(mainItemDistance, previousItem));
			}

			int lastIndex = _checkpoints.Length - 1;
			Checkpoint lastCheckpoint = _checkpoints[lastIndex];
			_isRaceLooping = !lastCheckpoint.IsStartCheckpoint && !lastCheckpoint.IsEndCheckpoint;
			// A race loops only when the last checkpoint is neither a start nor an end checkpoint.
			// Otherwise the run ends at the last checkpoint and lap counting does not wrap.
			if (_isRaceLooping) {
				// [_checkpoints[lastIndex] ... _checkpoints[0]] loop is considered CompleteLap
				mainItemDistance += GetCheckpointMainDistanceOffset(checkpoint, ref previousItem, ref previousPosition);
				_raceLapLastCheckpointIndex = _checkpoints.Length;

				_raceLapLength = mainItemDistance;
				_raceMaxMainDistance = _raceLapCount * _raceLapLength;

				_previousCheckpointIndex = -1;
				// In looping races the user may start behind checkpoint 0, with some of the lap's
				// last checkpoints still ahead of them. maxDistance is the user's own position on
				// the previous lap. Example: lap 1000 and the user 50 before checkpoint 0 give
				// maxDistance 950. A checkpoint stored at 980 is then still ahead, so it must
				// become the next checkpoint.
				float maxDistance = _raceLapLength - checkpointMainDistanceOffset;

				// Each checkpoint at or beyond maxDistance lowers the previous index by one, so
				// the next index ends up negative. Negative indices wrap to the last checkpoints
				// on lap -1. In the example above, previous becomes -2 and next becomes -1, which
				// is the checkpoint at 980.
				for (int index = _checkpoints.Length - 1; 0 < index; --index) {
					if (checkpointData[index].Key < maxDistance) { // If the final checkpoint is always valid (that is user goes on the main item) then this will be always defined.
						break;
					}
					_previousCheckpointIndex--;
				}

				_nextCheckpointIndex = _previousCheckpointIndex + 1;
			}
			else {
				_raceLapLastCheckpointIndex = lastIndex;

				// With a single start or end checkpoint there is no measured lap, so the default
				// lap length is used.
				if (1 < _checkpoints.Length) {
					_raceLapLength = mainItemDistance;
					_raceMaxMainDistance = mainItemDistance;
				}
				else {
					_raceLapLength = 10000f;
				}

				_previousCheckpointIndex = -1;
				_nextCheckpointIndex = 0;
			}

			_checkpointData = checkpointData.ToArray();
			// These stored indices are the ones a restart returns to.
			_initialPreviousCheckpointIndex = _previousCheckpointIndex;
			_previousCheckpointIntersectionState = CheckpointIntersectionState.None;
			_initialNextCheckpointIndex = _nextCheckpointIndex;
			_nextCheckpointIntersectionState = CheckpointIntersectionState.None;
			_farthestCheckpointCrossedIndex = int.MinValue;

			return true;
		}

		/// <summary>
		/// Maps a running checkpoint index, which keeps counting up across laps and can go below
		/// zero, to a slot in _checkpoints and the lap it belongs to. Negative indices are wrapped
		/// by whole checkpoint counts, and each wrap lowers the lap by one. The lap is then the
		/// index divided by _raceLapLastCheckpointIndex, and the slot is the index modulo the array
		/// length. Example for a looping race with 4 checkpoints (_raceLapLastCheckpointIndex = 4):
		/// index 9 gives lap 2 and slot 1, and index -1 gives lap -1 and slot 3.
		/// </summary>
		private int GetCheckpointArrayIndex(int checkpointIndex, out int checkpointLapIndex) {
			checkpointLapIndex = 0;
			int checkpointCount = _checkpoints.Length;
			while (checkpointIndex < 0) {
				checkpointIndex += checkpointCount;
				checkpointLapIndex--;
			}

			// A _raceLapLastCheckpointIndex of zero happens in a non-looping race with a single
			// checkpoint. Returning here avoids a division by zero below and always maps to slot 0
			// on lap 0.
			if (_raceLapLastCheckpointIndex == 0) {
				return 0;
			}
			
			checkpointLapIndex += checkpointIndex / _raceLapLastCheckpointIndex;
			return checkpointIndex % checkpointCount;
		}

		private int GetCheckpointArrayIndex(int checkpointIndex) {
			int checkpointLapIndex;
			return GetCheckpointArrayIndex(checkpointIndex, out checkpointLapIndex);
		}

		private int GetCheckpointLapIndex(int checkpointIndex) {
			int checkpointLapIndex;
			GetCheckpointArrayIndex(checkpointIndex, out checkpointLapIndex);
			return checkpointLapIndex;
		}

		/// <summary>
		/// Race
		/// </summary>
		internal Checkpoint GetCheckpoint(int checkpointIndex) {
			int checkpointLapIndex;
			return _checkpoints[GetCheckpointArrayIndex(checkpointIndex, out checkpointLapIndex)];
		}

		/// <summary>
		/// Race
		/// </summary>
		internal bool TryGetCheckpoint(int checkpointIndex, out Checkpoint checkpoint) {
			// int.MinValue marks an index that was never set by TryInitializeRaceData.
			if (NoCheckpoint || checkpointIndex == int.MinValue) {
				checkpoint = null;
				return false;
			}

			if (!_isRaceLooping) {
				// In a non-looping race, indices past the last checkpoint have none. Negative
				// indices still map through the modulo wrap.
				if (checkpointIndex > _raceLapLastCheckpointIndex) {
					checkpoint = null;
					return false;
				}
			}
			else {
				int checkpointLapIndex;
				int checkpointArrayIndex = GetCheckpointArrayIndex(checkpointIndex, out checkpointLapIndex);
				// In a looping race, the last valid checkpoint is checkpoint 0 of lap
				// _raceLapCount, which is the finish crossing. Anything later has no checkpoint.
				if (checkpointLapIndex > _raceLapCount || (checkpointLapIndex == _raceLapCount && checkpointArrayIndex > 0)) {
					checkpoint = null;
					return false;
				}
			}

			checkpoint = GetCheckpoint(checkpointIndex);
			return true;
		}

		/// <summary>
		/// Race
		/// </summary>
		public float GetMainDistanceToCheckpoint(int checkpointIndex, out KeyValuePair<float, RacingLineItem> checkpointData) {
			int checkpointLapIndex;
			checkpointData = _checkpointData[GetCheckpointArrayIndex(checkpointIndex, out checkpointLapIndex)];

			float mainDistance = checkpointData.Key;
			if (_isRaceLooping) {
				// User never got back from begin to end.
				mainDistance += checkpointLapIndex * _raceLapLength;
			}

			return mainDistance;
		}

		/// <summary>
		/// Race
		/// </summary>
		public float GetMainDistanceToCheckpoint(int checkpointIndex) {
			KeyValuePair<float, RacingLineItem> checkpointData;
			return GetMainDistanceToCheckpoint(checkpointIndex, out checkpointData);
		}

		/// <summary>
		/// Race; outputs -1 if no data.
		/// </summary>
		public bool TryGetMainDistanceToCheckpoint(int checkpointIndex, out float mainDistanceToCheckpoint) {
			if (NoCheckpoint || NoCheckpointData) {
				// Without checkpoint data the distance is -1. Without this check, the array lookup
				// would fail.
				mainDistanceToCheckpoint = -1f;
				return false;
			}

			mainDistanceToCheckpoint = GetMainDistanceToCheckpoint(checkpointIndex);
			return true;
		}

		/// <summary>
		/// Race outputs NaN and returns false if no data.
		/// </summary>
		private bool TryGetDistanceToCheckpointPlane(int checkpointIndex, out float distanceToCheckpointPlane, out float signedFrontDistance) {
			Checkpoint checkpoint;
			// NaN marks "no data" for both outputs.
			if (NearestItem == null || !TryGetCheckpoint(checkpointIndex, out checkpoint)) {
				distanceToCheckpointPlane = float.NaN;
				signedFrontDistance = float.NaN;
				return false;
			}

			// The sign orients the plane normal along the racing line's forward direction, so
			// distances in front of and behind the plane keep the same sign, whichever way the
			// plane faces.
			float sign = Mathf.Sign(Vector3Extensions.DotProduct(NearestItem.Forward, checkpoint.Plane.normal));
			distanceToCheckpointPlane = _user.GetSignedMinDistance(checkpoint.Plane, sign, out signedFrontDistance);
			return true;
		}
	
	}
}
