using System;

using Unity.Collections;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;

namespace Drasario.Racing.Racer
{
	/// <summary>
	/// Describes an update about a new or last lap for a racer.
	/// </summary>
	public readonly struct RacerLapData : IDeletable
	{
		/// <summary>
		/// The racer to which this new lap data belongs
		/// </summary>
		public readonly Racer racer;

		/// <summary>
		/// The sorted list of racers' ids.
		/// </summary>
		public readonly NativeArray<int> sortedRacesIds;

		/// <summary>
		/// The lap number.
		/// </summary>
		public readonly int lapNumber;

		/// <summary>
		/// Time in seconds spent for the current lap
		/// </summary>
		public readonly float lapTime;

		/// <summary>
		/// Time in seconds spent since the begin of the race
		/// </summary>
		public readonly float totalTime;

		/// <summary>
		/// Indicates if it's the best lap done by the racer
		/// </summary>
		public readonly bool isBestLap;

		/// <summary>
		/// The speed of the vehicle when this data was created
		/// </summary>
		public readonly Speed speed;

		/// <summary>
		/// Next marker index
		/// </summary>
		public readonly int markerIndex;

		/// <summary>
		/// Indicates if it's the last lap for the racer
		/// </summary>
		public readonly bool isEnd;

		/// <summary>
		/// Rank of the racer regarding position in the race ranking
		/// </summary>
		public readonly int rank;

		/// <summary>
		/// Time in seconds of the last lap
		/// </summary>
		public readonly float lastLapTime;

		/// <summary>
		/// Returns the racer's 1-based position in the ranking's distance order, or -1 when the
		/// racer is not found in it.
		/// </summary>
		static int ComputeRank(Racer racer, LiveRanking liveRanking)
		{
			var length = liveRanking.RacersRacerDistanceData.Length;

			for (int i = 0; i < length; i++)
			{
				if (liveRanking.GetRacerFormRacerDistanceData(liveRanking.RacersRacerDistanceData[i]) == racer)
				{
					return i + 1;
				}
			}

			return -1;
		}

		public TimeSpan LapTimeSpan => TimeSpan.FromSeconds(lapTime);

		public TimeSpan TotalTimeSpan => TimeSpan.FromSeconds(totalTime);

		public TimeSpan LastLapTimeSpan => TimeSpan.FromSeconds(lastLapTime);

		public RacerLapData(Racer	racer,
							LiveRanking	liveRanking,
							int			lapNumber,
							float		lapTime,
							float		totalTime,
							bool		isBestLap,
							int			markerIndex,
							bool		isEnd,
							float		lastLapTime)
		{
			this.racer = racer;

			if (liveRanking != null)
			{
				NativeArray<int>? sorted = null;
				int? _rank = null;

				var length = liveRanking.RacersRacerDistanceData.Length;

				// Allocated with Allocator.Temp, so the array is only valid within the frame it
				// was built in; Delete disposes it.
				var sortedRacesIds = new NativeArray<int>(length, Allocator.Temp);

				for (int i = 0; i < length; i++)
				{
					// Index i holds the id of the racer at position i + 1, in the same order
					// ComputeRank walks.
					sortedRacesIds[i] = liveRanking.GetRacerFormRacerDistanceData(liveRanking.RacersRacerDistanceData[i]).Id;
				}

				sorted = sortedRacesIds;

				_rank = ComputeRank(racer, liveRanking);

				this.sortedRacesIds = sorted.Value;
				this.rank			= _rank.Value;
			}
			else
			{
				// With no ranking, an empty array is still created so Delete and readers see a
				// created array, and rank 0 marks "no ranking".
				this.sortedRacesIds = new NativeArray<int>(0, Allocator.Temp);
				this.rank = 0;

				Logger.LogError(nameof(RacerLapData), "You should pass the list of the sorted racers");
			}

			this.lapNumber = lapNumber;
			this.lapTime = lapTime;
			this.totalTime = totalTime;
			this.isBestLap = isBestLap;
			this.lastLapTime = lastLapTime;

			var vehicleActor = racer.VehicleActor;
			var dataModule = vehicleActor.DataModule;

			if (dataModule is not null)
			{
				speed = dataModule.Speed;
			}
			else
			{
				// Falls back to the dynamics' longitudinal velocity, in metres per second, when
				// the vehicle has no data module.
				var dyn = vehicleActor?.DynamicsModule?.Dynamics;

				speed = Speed.FromMs(dyn.LongitudinalVelocity);
			}
			
			this.markerIndex = markerIndex;
			this.isEnd = isEnd;
		}

		/// <summary>
		/// Disposes the Temp array; the IsCreated check lets Delete run on a default struct without
		/// throwing.
		/// </summary>
		public void Delete()
		{
			if (sortedRacesIds.IsCreated)
			{
				sortedRacesIds.Dispose();
			}
		}
	}
}
