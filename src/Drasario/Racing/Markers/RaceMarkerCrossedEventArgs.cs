/*
 * Reusable payload for a crossed checkpoint. Set copies the crossing data and resolves the crossed
 * and next markers from the given marker array. Clear resets every field to its sentinel, and
 * Destroy drops the marker references.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.RacingLine.DOTS;

namespace Drasario.Racing.Markers
{

	public class RaceMarkerCrossedEventArgs : BaseEventArgs<RacingLineEventType>
	{
		public float Time
		{
			get
			{
				return _time;
			}
		}

		public int RaceLapCount
		{
			get
			{
				return _raceLapCount;
			}
		}

		public int RaceLapIndex
		{
			get
			{
				return _raceLapIndex;
			}
		}

		public int RaceMarkerIndex
		{
			get
			{
				return _raceMarkerIndex;
			}
		}

		public IRaceMarker RaceMarker
		{
			get
			{
				return _raceMarker;
			}
		}

		public bool IsLapFinished
		{
			get
			{
				return _isLapFinished;
			}
		}

		public bool IsRaceFinished
		{
			get
			{
				return _isRaceFinished;
			}
		}

		public int NextRaceMarkerIndex
		{
			get
			{
				return _nextRaceMarkerIndex;
			}
		}

		/// <summary>
		/// The event type is always CheckpointCrossed.
		/// </summary>
		public RaceMarkerCrossedEventArgs() : base(RacingLineEventType.CheckpointCrossed)
		{

		}
		public override void Destroy()
		{
			_raceMarker = null;
			_nextRaceMarker = null;
			base.Destroy();
		}

		public override void Clear()
		{
			base.Clear();
			// int.MinValue and float.MinValue mark unset values, and TryGetRaceMarker treats an
			// int.MinValue index as no marker.
			_time = float.MinValue;
			_raceLapCount = int.MinValue;
			_raceLapIndex = int.MinValue;
			_raceMarkerIndex = int.MinValue;
			_raceMarker = null;
			_isLapFinished = false;
			_isRaceFinished = false;
			_nextRaceMarkerIndex = int.MinValue;
			_nextRaceMarker = null;
		}

		private bool TryGetRaceMarker(IRaceMarker[] raceMarkers, int raceMarkerIndex, out IRaceMarker raceMarker)
		{
			if (raceMarkerIndex == int.MinValue)
			{
				raceMarker = null;
				return false;
			}

			int length = raceMarkers.Length;

			// Negative indices wrap by whole lengths and larger ones by modulo: with 4 markers, -1
			// becomes 3 and 6 becomes 2.
			while (raceMarkerIndex < 0)
			{
				raceMarkerIndex += length;
			}

			raceMarker = raceMarkers[raceMarkerIndex % length];
			return true;
		}

		public void Set(CheckpointCrossedEventData eventData, IRaceMarker[] raceMarkers)
		{
			_time = eventData.elapsedTime;
			_raceLapCount = eventData.lapCount;
			_raceLapIndex = eventData.lapIndex;
			_raceMarkerIndex = eventData.checkpointId.value;
			_isLapFinished = eventData.isLapFinished;
			_isRaceFinished = eventData.isRaceFinished;

			_nextRaceMarkerIndex = eventData.nextCheckpointId.value;

			// The boolean result is not used; an unset index leaves _raceMarker null.
			TryGetRaceMarker(raceMarkers, _raceMarkerIndex, out _raceMarker);

			// The next marker is looked up only while laps remain; with lapCount 3 and lapIndex 3
			// it is null.
			if (_raceLapIndex < _raceLapCount)
			{
				TryGetRaceMarker(raceMarkers, _nextRaceMarkerIndex, out _nextRaceMarker);
			}
			else
			{
				_nextRaceMarker = null;
			}
		}

		private float _time = float.MinValue;
		private int _raceLapCount = int.MinValue;
		private int _raceLapIndex = int.MinValue;
		private int _raceMarkerIndex = int.MinValue;
		private IRaceMarker _raceMarker = null;
		private bool _isLapFinished = false;
		private bool _isRaceFinished = false;
		private int _nextRaceMarkerIndex = int.MinValue;
		private IRaceMarker _nextRaceMarker = null;

	}
}
