/*
 * Holds Epic leaderboard settings in Unity-serialized fields and exposes them through
 * IEpicLeaderboardSettings: an auto-resolve flag that defaults to true, and the array of store
 * references.
 */
namespace Drasario.Store.Leaderboard.Epic
{
	using System;
	using UnityEngine;


	[Serializable]
	public class EpicSerializedLeaderboardSettings : IEpicLeaderboardSettings
	{
		[SerializeField]
		[Tooltip("Automaticly fill StateName & Aggregation data")]
		private bool _autoResolveDefinitions = true;
		[SerializeField] private EpicLeaderboardStoreReferenceSerialized[] _storeReferences = new EpicLeaderboardStoreReferenceSerialized[] { };


		public EpicSerializedLeaderboardSettings() { }
		/// <summary>
		/// The passed array is stored without copying, and the flag stays true.
		/// </summary>
		public EpicSerializedLeaderboardSettings(EpicLeaderboardStoreReferenceSerialized[] storeReferences) =>
			_storeReferences = storeReferences;


		/// <summary>
		/// The same array is returned, typed by array covariance; storing another implementation
		/// into it throws ArrayTypeMismatchException.
		/// </summary>
		public IEpicLeaderboardStoreReference[] StoreReferences => _storeReferences;
		public bool AutoResolveDefinitions => _autoResolveDefinitions;
	}
}
