/*
 * Stores a distance value for each vehicle model in free play, keyed by the model's UniqueId
 * turned into a string. Each value is wrapped in a small ISerializable class so that
 * SerializeObjects can store the dictionary. SetEngineDistance overwrites the entry and then
 * notifies subscribers. The settings class replaces the caller's reference with a fresh instance
 * that has an empty dictionary.
 */
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.Serialization;
using System.Collections.Generic;

namespace Drasario.GCU3.Game.Save
{
	public sealed class GCU3FreePlayEngineDistanceSaveModuleSettings : ISaveModuleSettings
	{
		public void CreateNew(ref GCU3FreePlayEngineDistanceSaveData saveData)
		{
			saveData = new GCU3FreePlayEngineDistanceSaveData();
		}
	}

	public sealed class GCU3FreePlayEngineDistanceSaveData : IVersionnedSaveData<GCU3FreePlayEngineDistanceSaveVersions>
	{
		public delegate void EngineDistanceUpdatedCallback(UniqueId modelUniqueId, float distance);

		public event EngineDistanceUpdatedCallback EngineDistanceUpdated
		{
			add
			{
				// Removing the handler first keeps a repeated subscription from adding a second
				// call.
				_engineDistanceUpdatedEvent -= value;
				_engineDistanceUpdatedEvent += value;
			}
			remove
			{
				_engineDistanceUpdatedEvent -= value;
			}
		}

		public GCU3FreePlayEngineDistanceSaveData()
		{
			_engineDistances = new Dictionary<string, EngineDistance>();					
		}

		public bool TryGetEngineDistance(UniqueId modelUniqueId, out float distance)
		{
			EngineDistance engineDistance;

			// Both lookup and store build the key by interpolating modelUniqueId, so the two
			// methods must keep using the same formatting.
			if(_engineDistances.TryGetValue($"{ modelUniqueId }", out engineDistance))
            {
				distance = engineDistance.Distance;
				return true;
            }

			// When the model has no entry, the method reports 0 and returns false.
			distance = 0.0f;
			return false;
		}

		public void SetEngineDistance(UniqueId modelUniqueId, float distance)
		{
			// The indexer replaces any existing entry, and the event fires on every call even when
			// the distance is unchanged.
			_engineDistances[$"{ modelUniqueId }"] = new EngineDistance
			{
				Distance = distance
			};

			_engineDistanceUpdatedEvent?.Invoke(modelUniqueId, distance);
		}

		public override void Reset()
		{
			// Reset empties the dictionary and then sets the field to null rather than keeping an
			// empty one.
			if (_engineDistances != null)
			{
				_engineDistances.Clear();
				_engineDistances = null;
			}
		}

		protected override void SerializeVersionned(ISerializer serializer, GCU3FreePlayEngineDistanceSaveVersions serializedVersion)
		{
			serializer.SerializeObjects(ref _engineDistances, "distances");
		}

		private Dictionary<string, EngineDistance> _engineDistances;

		private EngineDistanceUpdatedCallback _engineDistanceUpdatedEvent;

		/// <summary>
		/// Wraps one float under the key "dist".
		/// </summary>
		private sealed class EngineDistance : ISerializable
		{
			public float Distance
			{
				get { return _distance; }
				set { _distance = value; }
			}

			public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
			{
				serializer.Serialize(ref _distance, "dist");
			}

			private float _distance;
		}
	}
}
