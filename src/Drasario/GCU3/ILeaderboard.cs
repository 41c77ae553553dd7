/*
 * Defines an abstract, deletable, enumerable leaderboard of Items and TimeLeaderboard, which wraps
 * a Leaderboard holding one item per racer keyed by racer id. AddRacer creates a racer's item with
 * maximal placeholders for time, rank and ranking. AddScore then fills in the finish flag, time
 * and race ranking, re-sorts with the comparer, and renumbers racerRank from 1. TryGetRacerRank
 * reports a racer's current position plus one.
 */
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Leaderboard;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;

namespace Drasario.GCU3
{
	public abstract class ILeaderboard : IDeletable, IEnumerable<Item>
	{
		public abstract void Delete();

		public abstract int GetItemCount();

		public abstract Item GetItemAt(int index);

		public abstract void AddItem(Item item);

		public abstract void AddRacer(IRacer racer);

		public abstract bool TryGetRacerRank(int racerId, out int rank);

		public abstract string GetRacerKey();
		
		/// <summary>
		/// The non-generic enumerator forwards to the abstract generic one, so subclasses implement
		/// only one.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		
		public abstract IEnumerator<Item> GetEnumerator();
	}

	public sealed class TimeLeaderboard : ILeaderboard
	{
		private Leaderboard _leaderboard;
		
		private ItemComparer _itemComparer;

		public TimeLeaderboard()
		{
			_leaderboard = new Leaderboard();
			_itemComparer = new ItemComparer();
			// The comparer is set up with the field ids racerTime, ranking and racerId, in that
			// order.
			_itemComparer.SetFilterFieldIdArray("racerTime", "ranking", "racerId");
		}

		public override void Delete()
		{
			if (_leaderboard != null)
			{
				_leaderboard.Delete();
				_leaderboard = null;
			}

			_itemComparer = null;
		}
		
		/// <summary>
		/// Because this is async void, the item is added after the statistics await finishes, and
		/// the caller cannot await that. vehicleIp is read again after the await, so the computed
		/// value is what gets stored.
		/// </summary>
		public override async void AddRacer(IRacer racer)
		{
			var racerId = racer.Id;
			var isPlayer = racer.VehicleActor.IsControlledByPlayer;
			var isHero = isPlayer && racer.VehicleActor.DynamicsModule.IsHero;
			var vehicleNickName = racer.Data.Nickname;
			var vehicleModelName = racer.VehicleActor.VehicleModel.VehicleDescription.Gameplay.Name;

			var vehicleActor = racer.VehicleActor as VehicleActor;
			
			// Ip is cast to int. A value of zero or below triggers a statistics computation and a
			// second read.
			int vehicleIp = (int)vehicleActor.StatisticsModule.LatestData.Ip;
			if (vehicleIp <= 0)
			{
				await vehicleActor.StatisticsModule.ComputeStatisticsAsync();
				vehicleIp = (int)vehicleActor.StatisticsModule.LatestData.Ip;
			}

			// racerRank, racerTime and ranking start at their type's MaxValue and stay there until
			// AddScore sets real values.
			var itemProperties = new Dictionary<string, System.IComparable>
			{
				{ "racerId", racerId },
				{ "isPlayer", isPlayer },
				{ "isHero", isHero },
				{ "racerName", vehicleNickName },
				{ "racerVehicleModel", vehicleModelName },
				{ "racerVehicleIp", vehicleIp },
				{ "racerRank", int.MaxValue },
				{ "racerTime", float.MaxValue },
				{ "ranking", float.MaxValue }
			};

			AddItem(new Item(racerId, itemProperties));
		}

		public void AddScore(IRacer racer, float timeIns, bool hasFinishRace)
		{
			// Items are looked up by racer id. If no item exists, the method logs and returns
			// without changing anything.
			var item = _leaderboard.GetItem(racer.Id);
			if (item == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"{GetType().Name}",
					$"Unable to find leaderboard Item for racer ID: {racer.Id}");
				return;
			}

			item.SetField(("racerHasFinishRace", hasFinishRace));
			item.SetField(("racerTime", timeIns));
			
			var actor = racer.VehicleActor;
			// Stores the actor's race ranking, which is the comparer's second field after
			// racerTime.
			item.SetField(("ranking", actor.RaceModule.RaceRanking));
			
			_leaderboard.Sort(_itemComparer);

			int itemCount = _leaderboard.GetItemCount();
			// Every item is renumbered after each sort, so three items get racerRank 1, 2 and 3 in
			// sorted order.
			for (int i = 0; i < itemCount; i++)
			{
				_leaderboard.GetItemAt(i).SetField(("racerRank", i + 1));
			}
		}
		
		public override bool TryGetRacerRank(int racerId, out int rank)
		{
			// A negative index means the racer has no item. Otherwise the rank is one-based, so
			// index 2 gives rank 3.
			var index = _leaderboard.GetItemIndex(racerId);
			if (index < 0)
			{
				rank = -1;
				return false;
			}
			rank = index + 1;
			return true;
		}
		
		public override void AddItem(Item item)
		{
			_leaderboard.AddItem(item);
		}
		
		public override IEnumerator<Item> GetEnumerator()
		{
			return _leaderboard.GetEnumerator();
		}

		public override Item GetItemAt(int index)
		{
			return _leaderboard.GetItemAt(index);
		}
		
		public override int GetItemCount()
		{
			return _leaderboard.GetItemCount();
		}
		
		public override string GetRacerKey()
		{
			// Matches the "racerId" field name written by AddRacer.
			return "racerId";
		}
	}
}
