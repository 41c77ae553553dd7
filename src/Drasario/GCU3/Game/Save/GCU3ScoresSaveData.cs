/*
 * Keeps the player's best time-attack result for each race, as a list of TimeAttackScoreSaveData.
 * TryAddNewTimeAttackScore validates its input, adds a record for a race seen for the first time,
 * and otherwise replaces the stored result only with a faster time. TryGetTimeAttackScore is the
 * linear lookup it relies on.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.Serialization;
using static UnityEngine.Debug;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3ScoresSaveData : ISaveData
    {
        private byte _serializedVersion = CURRENT_VERSION;
        private List<TimeAttackScoreSaveData> _timeAttackScoreList = new List<TimeAttackScoreSaveData>();
        
        public static readonly byte CURRENT_VERSION = 1;

        public IReadOnlyList<TimeAttackScoreSaveData> TimeAttackScoreList => _timeAttackScoreList;

        public void Reset()
        {
            _timeAttackScoreList.Clear();
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);
            // After the version byte, the score list is the only data read or written.
            serializer.SerializeObjects(ref _timeAttackScoreList, nameof(_timeAttackScoreList));
        }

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

        /// <summary>
        /// Returns the first record whose race id matches; the out value is null when none does.
        /// </summary>
        public bool TryGetTimeAttackScore(UniqueId raceDescriptionId, out TimeAttackScoreSaveData timeAttackScoreSaveData)
        {
            foreach (TimeAttackScoreSaveData scoreSaveData in _timeAttackScoreList)
            {
                if (scoreSaveData.RaceUniqueID == raceDescriptionId)
                {
                    timeAttackScoreSaveData = scoreSaveData;
                    return true;
                }
            }
            
            timeAttackScoreSaveData = null;
            return false;
        }

        /// <summary>
        /// Rejects an invalid race id, an invalid vehicle id, or a time of zero or less, and logs
        /// an error. A race with no record gets a new one. An existing record is overwritten only
        /// by a strictly faster time. Example: with 65000 ms stored, a new 64000 ms replaces it
        /// along with the vehicle id, while another 65000 ms returns false.
        /// </summary>
        public bool TryAddNewTimeAttackScore(UniqueId raceDescriptionId, UniqueId vehicleModelId, int timeInMiliseconds)
        {
            if (raceDescriptionId == UniqueId.Invalid
                || vehicleModelId == UniqueId.Invalid
                || timeInMiliseconds <= 0)
            {
                IDrasarioLogger.LogError<GCU3Tags.Save>($"You try to save corrupted datas to the [GCU3ScoresSaveData] !");
                return false;
            }
            
            if (!TryGetTimeAttackScore(raceDescriptionId, out TimeAttackScoreSaveData timeAttackScoreSaveData))
            {
                TimeAttackScoreSaveData newTimeAttackScoreSaveData = new TimeAttackScoreSaveData
                    (raceDescriptionId, vehicleModelId, timeInMiliseconds);

                _timeAttackScoreList.Add(newTimeAttackScoreSaveData);
                return true;
            }

            if (timeAttackScoreSaveData.TimeInMiliseconds > timeInMiliseconds)
            {
                timeAttackScoreSaveData.SaveNewBestScore(vehicleModelId, timeInMiliseconds);
                return true;
            }

            return false;
        }
    }  
}
