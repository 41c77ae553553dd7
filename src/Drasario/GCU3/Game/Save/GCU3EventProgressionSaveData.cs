/*
 * Stores progress for one event: its id, completion state, a list of race progress records, and
 * the player's best position. CompleteEvent is the only method here that changes the state, and
 * chapter code reads that state when counting completed mandatory events.
 */
using System.Collections.Generic;
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Game.Save;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3EventProgressionSaveData : ISaveData
    {
        private byte _serializedVersion = CURRENT_VERSION;
        private static readonly byte CURRENT_VERSION = 1;
        
        private UniqueId _uniqueId = UniqueId.Invalid;
        public UniqueId UniqueId => _uniqueId;
        
        private CompletionState _completionState = CompletionState.NotStarted;
        public CompletionState CompletionState => _completionState;

        private List<GCU3RaceProgressionSaveData> _races = new List<GCU3RaceProgressionSaveData>();
        public int RacesCount => _races.Count;
        public List<GCU3RaceProgressionSaveData> Races => _races;

        // -1 = not started 0+ = position
        private int _playerBestPosition = -1;

        /// <summary>
        /// Apart from Serialize, nothing in this class writes the backing field, so the value only
        /// changes by loading.
        /// </summary>
        public int PlayerBestPosition => _playerBestPosition;
        
        public GCU3EventProgressionSaveData()
        {
        }

        public GCU3EventProgressionSaveData(UniqueId eventUid)
        {
            _uniqueId = eventUid;
        }

        public void Reset()
        {
            _uniqueId = UniqueId.Invalid;
            _completionState = CompletionState.NotStarted;
            _races.Clear();
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);
            if (serializer.IsReading())
            {
                Reset();
            }
            
            // Reset runs on read, so the id, state and races are cleared before they are filled.
            // Reading and writing use the same field sequence.
            serializer.SerializeObject(ref _uniqueId, nameof(_uniqueId));
            serializer.SerializeObjects(ref _races, nameof(_races));
            serializer.Serialize(ref _playerBestPosition, nameof(_playerBestPosition));
            
            SerializationHelpers.SerializeIntEnum(serializer, ref _completionState, nameof(_completionState));
        }

        /// <summary>
        /// Sets Completed unconditionally, raising no event and checking neither races nor
        /// position; calling it again changes nothing.
        /// </summary>
        public void CompleteEvent()
        {
            _completionState = CompletionState.Completed;
        }
        
        #region ISaveDataVersioning
        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }

        private void HandleVersion(ISerializer serializer)
        {
            if (serializer.IsWriting())
            {
                _serializedVersion = CURRENT_VERSION;
            }
            serializer.Serialize(ref _serializedVersion, nameof(_serializedVersion));
        }
        #endregion
    }  
}
