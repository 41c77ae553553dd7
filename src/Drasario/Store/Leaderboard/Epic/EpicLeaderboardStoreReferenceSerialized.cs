/*
 * Holds one leaderboard's reference, id, state name and aggregation mode in Unity-serialized
 * fields. It exposes them read-only through IEpicLeaderboardStoreReference, so they can only be
 * set by the constructor or by serialization.
 */
namespace Drasario.Store.Leaderboard.Epic
{
	using System;
	using UnityEngine;


	[Serializable]
	public class EpicLeaderboardStoreReferenceSerialized : IEpicLeaderboardStoreReference
	{
		[SerializeField] private string _reference;
		[SerializeField] private string _id;
		[SerializeField] private string _stateName;
		[SerializeField] private EpicLeaderboardAggregation _stateAggragation;


		/// <summary>
		/// With this constructor every field keeps its default: null strings and Min, the first
		/// aggregation value.
		/// </summary>
		public EpicLeaderboardStoreReferenceSerialized() { }
		public EpicLeaderboardStoreReferenceSerialized(string reference, string id, string stateName, EpicLeaderboardAggregation stateAggregation)
		{
			_reference = reference;
			_id = id;
			_stateName = stateName;
			_stateAggragation = stateAggregation;
		}


		public string Reference => _reference;
		public string Id => _id;
		public string StateName => _stateName;
		public EpicLeaderboardAggregation StateAggregation => _stateAggragation;
	}
}
