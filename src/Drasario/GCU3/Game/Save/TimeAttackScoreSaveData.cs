/*
 * One time-attack result: the race id, the vehicle model id, and the time in milliseconds.
 * GCU3ScoresSaveData creates it for a race's first result and calls SaveNewBestScore when a faster
 * time arrives. Serialize handles the version byte and then the three fields in a fixed sequence.
 */
using System;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    [Serializable]
    public sealed class TimeAttackScoreSaveData : ISaveData
    {
        private byte _serializedVersion = CURRENT_VERSION;

        private static readonly byte CURRENT_VERSION = 1;
        
        private UniqueId _raceUniqueID;
        
        private UniqueId _modelUniqueID;
        
        private int _timeInMiliseconds;

        public UniqueId RaceUniqueID => _raceUniqueID;
        public UniqueId ModelUniqueID => _modelUniqueID;
        public int TimeInMiliseconds => _timeInMiliseconds;

        public TimeAttackScoreSaveData()
        {
        }

        public TimeAttackScoreSaveData(UniqueId raceUniqueID, UniqueId modelUniqueID, int timeInMiliseconds)
        {
            _raceUniqueID = raceUniqueID;
            _modelUniqueID = modelUniqueID;
            _timeInMiliseconds = timeInMiliseconds;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // On read, the fields are reset to invalid ids and -1 before the version byte and
            // values are read back.
            if (serializer.IsReading())
            {
                Reset();
            }
            
            HandleVersion(serializer, parentDataVersion);
            
            serializer.SerializeObject(ref _raceUniqueID, nameof(_raceUniqueID));
            serializer.SerializeObject(ref _modelUniqueID, nameof(_modelUniqueID));
            
            serializer.Serialize(ref _timeInMiliseconds, nameof(_timeInMiliseconds));
        }

        /// <summary>
        /// -1 marks no recorded time; TryAddNewTimeAttackScore never stores a time of zero or less.
        /// </summary>
        public void Reset()
        {
            _raceUniqueID = UniqueId.Invalid;
            _modelUniqueID = UniqueId.Invalid;
            _timeInMiliseconds = -1;
        }
        
        #region ISaveDataVersioning

        private void HandleVersion(ISerializer serializer, byte parentDataVersion)
        {
            if (serializer.IsWriting())
            {
                _serializedVersion = CURRENT_VERSION;
            }
            serializer.Serialize(ref _serializedVersion, nameof(_serializedVersion));
        }

        #endregion

        /// <summary>
        /// Overwrites the model and time without comparing. GCU3ScoresSaveData calls it only after
        /// checking that the new time is lower.
        /// </summary>
        public void SaveNewBestScore(UniqueId modelUniqueID, int timeInMiliseconds)
        {
            _modelUniqueID = modelUniqueID;
            _timeInMiliseconds = timeInMiliseconds;
        }
    }  
}
