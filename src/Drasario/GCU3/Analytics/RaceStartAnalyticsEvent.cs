/*
 * Sends a race_start analytics event each time a race starts within a race mode. OnGameModeStarted
 * subscribes to RaceStarted and records, once per mode, the mode category, mode type name, track,
 * weather, preset kit and reversed flag. OnRaceStarted sends those values through
 * SerializeInternal. A retry flag separates the first start of a mode from later ones, and
 * OnGameModeStopped removes the subscription.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Serialization;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Analytics
{
    public sealed class RaceStartAnalyticsEvent : IBaseGameModeChangedAnalyticsEvent
    {
        private string _mode = string.Empty;
        private string _gameMode = string.Empty;
        private bool _retry = false;
        private string _carFreeplayKit = string.Empty;
        private string _climat = string.Empty;
        private int _trackId = 0;
        private bool _reversedTrack = false;

        protected override string EventType => "race_start";

        protected override void OnGameModeStarted(IGameMode mode)
        {
            if (mode is IGCU3RaceMode raceMode)
            {
                raceMode.RaceStarted += OnRaceStarted;

                GCU3RaceModeData additionnalData = raceMode.RaceModeData as GCU3RaceModeData;
                // There is no default branch, so handlers other than freeplay and career leave
                // _mode unchanged from a previous mode.
                switch (additionnalData.PostRaceHandler)
                {
                    case FreePlayPostRaceHandler:
                        _mode = "Freeplay";
                        break;

                    case CareerPostRaceHandler careerEvent:
                        GCU3StoryProgressionHelper.GetEventAndParentsDescription(careerEvent.EventUniqueId, out BookDescription _, out ChapterDescription _, out EventDescription eventDescription);
                        _mode = eventDescription is OptionalEventDescription ? "Career_Optional" : "Career_Mandatory";
                        break;
                }

                _trackId = (int)raceMode.RaceModeData.Race.TrackUID;
                _gameMode = raceMode.GetType().Name; ;
                // Reset for every new mode so that its first race reports retry as false.
                _retry = false;

                if (raceMode.RaceModeData.Race is IGCU3Race raceData)
                {
                    _climat = raceData.Weather.ToString();
                }

                // Only the first player's save data is checked for a preset kit name; other save
                // data types report an empty string.
                IReadOnlyList<PlayerRacerData> racerData = raceMode.RetrievePlayerRacerData<PlayerRacerData>();
                if (racerData[0].VehicleSaveData is GCU3VehicleSaveData gcu3VehicleSaveData)
                {
                    _carFreeplayKit = gcu3VehicleSaveData.VehiclePresetKitName;
                }
                else
                {
                    _carFreeplayKit = string.Empty;
                }

                // A missing track description logs an error and reports the track as not reversed.
                TrackDescription trackDescription = DatabaseManager.Instance.GetCatalog<TracksCatalog>().GetDescription(raceMode.RaceModeData.Race.TrackUID);
                if (trackDescription != null)
                {
                    _reversedTrack = trackDescription.IsReversedTrack;
                }
                else
                {
                    IDrasarioLogger.LogError<GCU3Tags.Analytics>(GetType().Name, $"Could not retrieve track description for id {raceMode.RaceModeData.Race.TrackUID}.");
                    _reversedTrack = false;
                }
            }
        }

        protected override void OnGameModeStopped(IGameMode mode)
        {
            if (mode is IGCU3RaceMode raceMode)
            {
                raceMode.RaceStarted -= OnRaceStarted;
            }
        }

        /// <summary>
        /// The event is sent before _retry is set. The first start of a mode therefore reports
        /// false, and every later start, such as a restart, reports true until OnGameModeStarted
        /// resets the flag.
        /// </summary>
        private void OnRaceStarted()
        {
            SendEvent();
            _retry = true;
        }

        /// <summary>
        /// Like race_end, the key track_name carries the numeric track UID rather than a name.
        /// </summary>
        protected override void SerializeInternal(ISerializer serializer)
        {
            serializer.Serialize(ref _mode, "mode");
            serializer.Serialize(ref _gameMode, "game_mode");
            serializer.Serialize(ref _retry, "retry");
            serializer.Serialize(ref _trackId, "track_name");
            serializer.Serialize(ref _carFreeplayKit, "car_freeplay_kit");
            serializer.Serialize(ref _climat, "climat");
            serializer.Serialize(ref _reversedTrack, "reversed_track");
        }
    }
}
