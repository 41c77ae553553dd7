/*
 * Tracks the hero racer's time attack run, saves its finish time locally and uploads it to an
 * online leaderboard. OnGameModeStart fetches the hero and the scores save module, then subscribes
 * to checkpoint, lap, race-start and restart events; OnGameModeStop removes the same
 * subscriptions. Each start or restart clears the finished flag and loads the personal record.
 * When a checkpoint reports the end of the race, the racer's total time is converted to
 * milliseconds and the local save runs. The upload follows, and the result is shown through a
 * notification dialogue and kept in IsScoreUploadedOnline.
 */
using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Actor.VehicleActor;
using Drasario.GCU3.Anticheat;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Race;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Racing.Vehicle.Save;
using Drasario.RoadGraph;
using Drasario.Store.Leaderboard.Exceptions;
using Drasario.StoreCommon;
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
    public sealed partial class TimeAttackRaceModeModule : IRaceModeModule
    {
        /// <summary>
        /// Fetched in OnGameModeStart; it is both where the personal record is read from and where
        /// new times are added.
        /// </summary>
        private GCU3ScoresSaveModule _scoresSaveModule;
        /// <summary>
        /// Sentinel for "no time": used as the current time until a finish, and as the best time
        /// when no record is saved. TrySaveNewScore rejects non-positive times, so this value is
        /// never stored.
        /// </summary>
        private const int NO_SCORE_VALUE = -1;
        
        public int CurrentTime => _currentTimeInMiliseconds;
        public int CurrentBestTime => _bestTimeInMiliseconds;
        /// <summary>
        /// Only a completed SendEntryAsync sets this true. The not-logged-in path and every caught
        /// send failure set it false. Early returns (cheat detected, missing database, missing
        /// identifier) leave it unchanged, and it is never reset per race.
        /// </summary>
        public bool IsScoreUploadedOnline => _isScoreUploadedOnline;

        private int _currentTimeInMiliseconds;
        private int _bestTimeInMiliseconds;
        private bool _isFinished;
        private IRacer _racer;
        private TimeAttackModuleParameters _timeAttackModuleParameters;
        private bool _isScoreUploadedOnline = false;

        public TimeAttackRaceModeModule(IGameMode gameMode, TimeAttackModuleParameters timeAttackModuleParameters) : base(gameMode)
        {
            _timeAttackModuleParameters = timeAttackModuleParameters;
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();
            
            // Without a setup this returns before the hero is fetched or any event is subscribed,
            // so the module then ignores checkpoints and starts.
            if (!GCU3RaceModeHelpers.TryGetCurrentRaceModeSetup(out var raceModeSetup))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Countdown>(message: "There is no IRaceModeSetup !");
                return;
            }
            
            _racer = GCU3RaceModeHelpers.TryRetrieveHero();
            _scoresSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3ScoresSaveModule>();
            
            // Checkpoints and new laps share one handler, which acts only when the lap data marks
            // the end.
            RacerProgression.CheckpointEvent += OnNewCheckpoint;
            RacerProgression.NewLapEvent += OnNewCheckpoint;
            RaceMode.RaceStarted += OnRaceStarted;
            // A restart reuses the start handler, so it clears the finished flag and re-reads the
            // record.
            RaceMode.RestartRace += OnRaceStarted;
        }

        public override void OnGameModeStop()
        {
            RacerProgression.CheckpointEvent -= OnNewCheckpoint;
            RacerProgression.NewLapEvent -= OnNewCheckpoint;
            RaceMode.RaceStarted -= OnRaceStarted;
            RaceMode.RestartRace -= OnRaceStarted;
            
            base.OnGameModeStop();
        }

        private void OnRaceStarted()
        {
            _isFinished = false;
            _currentTimeInMiliseconds = NO_SCORE_VALUE;
            // Re-read on every start, so a record saved by the previous run becomes the best time
            // after a restart.
            _bestTimeInMiliseconds = GetPersonalRecordFromSave();
        }

        private int GetPersonalRecordFromSave()
        {
            // Only a GCU3Race carries a ScoringUID, so any other race reports no record.
            if (RaceMode.RaceModeData.Race is not GCU3Race raceData)
            {
                return NO_SCORE_VALUE;
            }
            
            if (_scoresSaveModule.ScoresSaveData.TryGetTimeAttackScore(raceData.ScoringUID, out var timeAttackScoreSaveData))
            {
                return timeAttackScoreSaveData.TimeInMiliseconds;
            }

            return NO_SCORE_VALUE;
        }

        private void OnNewCheckpoint(RacerLapData data)
        {
            // After a finish, further events are logged and ignored until OnRaceStarted clears the
            // flag, so one run is never timed or saved twice.
            if (_isFinished)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Countdown>(message: "Race is already finished, we don't care about this checkpoint !");
                return;
            }

            if (data.isEnd)
            {
                OnRaceFinished();
            }
        }

        public void OnRaceFinished()
        {
            _isFinished = true;
            
            var actualTime = _racer.Progression.TotalTimeInSeconds * Constants.SToMS;
            // The int cast drops the fractional part toward zero, e.g. a product of 83456.7
            // becomes 83456.
            _currentTimeInMiliseconds = (int)actualTime;
            
            TrySaveNewScore();
        }

        /// <summary>
        /// async void, so OnRaceFinished returns before the local save and the upload complete.
        /// </summary>
        private async void TrySaveNewScore()
        {
            if (RaceMode.RaceModeData.Race is not GCU3Race raceData)
            {
                return;
            }

            var raceId = raceData.ScoringUID;
            var vehicleModelUid = _racer.Data.VehicleSaveData.VehicleModel.UniqueId;

            // Zero or negative times, including the -1 sentinel, skip both the local save and the
            // upload.
            if (_currentTimeInMiliseconds <= 0)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(message: $"This is not a valid score, can't store this [{_currentTimeInMiliseconds}]...");
                return;
            }
            
            // The save is written only when TryAddNewTimeAttackScore reports that it added the
            // score; the upload below runs either way.
            if (_scoresSaveModule.ScoresSaveData.TryAddNewTimeAttackScore(raceId, vehicleModelUid, _currentTimeInMiliseconds))
            {
                await _scoresSaveModule.TrySave();
            }

            // If the context can't be built, only the upload is skipped; a local save already
            // written stands.
            if (!GenerateBasicContext(out var basicContext, out var vehicleIp))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>( "Can't generate the basic context of the race, can't store any score...");
                return;
            }
            
            await UploadPersonalTime(raceId, basicContext, vehicleIp);
        }

        public async Task UploadPersonalTime(UniqueId raceId, ulong basicContext, int vehicleIp)
        {
            IDrasarioLogger.Log<GCU3Tags.Leaderboards>( message: $"[TimeAttackRaceModeModule] UploadPersonalTime : [{raceId}] - [{basicContext}] - [{vehicleIp}]");
            // A detected cheat ends the upload silently, with no dialogue and no change to the
            // upload flag.
            if (EasyAnticheatSingleton.Instance.HasDetectedCheat())
            {
                return;
            }

            var leaderboardsDatabase = DatabaseManager.Instance.GetScriptableObject<GCU3LeaderboardsDatabase>();

            if (leaderboardsDatabase == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Leaderboards>(message: "Fail to get the [GCU3LeaderboardsDatabase], please check the DatabaseManager.");
                return;
            }

            // The leaderboard is chosen by the pair of race ID and vehicle IP.
            if (!leaderboardsDatabase.TryToGetLeaderboardIdentifier(raceId, vehicleIp, out var leaderboardIdentifier))
            {
                IDrasarioLogger.LogError<GCU3Tags.Leaderboards>(message: $"Can't find the leaderboard identifier for this race [{raceId}] and this ip [{vehicleIp}].");
                return;
            }

            var menuPlayer = CommonMenusManager.Instance.NotificationDialogueMenuPlayer;

            // Missing store services throw StoreNotInitializedException instead of logging, and
            // these throws sit outside the try below, so they never reach the error dialogue.
            if (!StoreSingleton.Instance.TryGetService(out ILoginStoreService loginService))
            {
                throw new StoreNotInitializedException("There are no ILoginStoreService.");
            }

            // When not logged in, nothing is sent: the not-connected message is shown and the
            // upload is marked as failed.
            if (!loginService.IsLoggedIn)
            {
                Debug.LogError($"LEADERBOARD - SEND SCORE FAIL BECAUSE [IsLoggedIn == false].");
                var message = _timeAttackModuleParameters.NotConnectedMessage.Text;
                var dialog = new NotificationDialogueRuntimeInfos(message, UniqueId.Invalid);
                menuPlayer.PlayDialogues(dialog);
                _isScoreUploadedOnline = false;
                return;
            }

            if (!StoreSingleton.Instance.TryGetService(out Store.Leaderboard.ILeaderboardStoreService leaderboardStoreService))
            {
                throw new StoreNotInitializedException("There are no ILeaderboardStoreService.");
            }

            // Every failure from SendEntryAsync, whether a specific leaderboard exception or any
            // other, leads to the same error dialogue and false flag; only the logged text
            // differs.
            try
            {
                IDrasarioLogger.Log<GCU3Tags.Leaderboards>( message: $"[TimeAttackRaceModeModule] SendEntryAsync : [{leaderboardIdentifier}] - [{(uint)_currentTimeInMiliseconds}] - [{basicContext}]");
                // Through TrySaveNewScore the time is positive, so the uint cast keeps its value.
                await leaderboardStoreService.SendEntryAsync(leaderboardIdentifier, (uint)_currentTimeInMiliseconds, basicContext);
                var message = _timeAttackModuleParameters.UploadSucessMessage.Text;
                var dialog = new NotificationDialogueRuntimeInfos(message, UniqueId.Invalid);
                menuPlayer.PlayDialogues(dialog);
                _isScoreUploadedOnline = true;
            }
            catch (NotSignedInException e)
            {
                ManageSendEntryException(menuPlayer, $"Fail to UploadPersonalTime : Exception thrown {typeof(NotSignedInException)}.");
            }
            catch (LeaderboardOperationLimitReachedException e)
            {
                ManageSendEntryException(menuPlayer, $"Fail to UploadPersonalTime : Exception thrown {typeof(LeaderboardOperationLimitReachedException)}.");
            }
            catch (LeaderboardReferenceNotFoundException e)
            {
                ManageSendEntryException(menuPlayer, $"Fail to UploadPersonalTime : Exception thrown {typeof(LeaderboardReferenceNotFoundException)}.");
            }
            catch (LeaderboardOperationException e)
            {
                ManageSendEntryException(menuPlayer, $"Fail to UploadPersonalTime : Exception thrown {typeof(LeaderboardOperationException)}.");
            }
            catch (Exception e)
            {
                ManageSendEntryException(menuPlayer, e.Message);
            }
        }

        /// <summary>
        /// Shared failure path: shows the configured upload-error dialogue, logs the text (falling
        /// back to an empty string when it is null) and marks the upload as failed.
        /// </summary>
        private void ManageSendEntryException(NotificationDialogueMenuPlayer menuPlayer, string logMessage)
        {
            var errorMessage = _timeAttackModuleParameters.UploadErrorMessage.Text;
            var dialog = new NotificationDialogueRuntimeInfos(errorMessage, UniqueId.Invalid);
            menuPlayer.PlayDialogues(dialog);
            IDrasarioLogger.LogError<GCU3Tags.Leaderboards>(message: logMessage ?? "");
            _isScoreUploadedOnline = false;
        }

        /// <summary>
        /// Each missing piece (racer, actor, save data, statistics) logs, sets both outputs to zero
        /// and returns false.
        /// </summary>
        private bool GenerateBasicContext(out ulong basicContext, out int vehicleIp)
        {
            if (_racer == null || _racer.VehicleActor == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(message: "Racer is not valid...");
                basicContext = 0;
                vehicleIp = 0;
                return false;
            }
            
            var vehicleActor = _racer.VehicleActor as VehicleActor;

            if (vehicleActor.SaveData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(message: "There is no VehicleSaveData in this racer...");
                basicContext = 0;
                vehicleIp = 0;
                return false;
            }

            var vehicleModelId = vehicleActor.SaveData.VehicleModel.UniqueId;
            // "Career" means this exact save data compares equal, by ==, to an entry of the
            // player's vehicle list.
            bool isFromCareer = IsVehicleSaveDataFromCareer(vehicleActor.SaveData);

            if (vehicleActor.StatisticsModule == null || vehicleActor.StatisticsModule.LatestData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(message: "There is no IP on this vehicle...");
                basicContext = 0;
                vehicleIp = 0;
                return false;
            }
            
            // The int IP is used for the leaderboard lookup, while packing narrows it to ushort
            // and keeps only the low 16 bits, e.g. 70000 packs as 4464.
            vehicleIp = (int)vehicleActor.StatisticsModule.LatestData.Ip;
            
            basicContext = LeaderboardHelper.PackBasicContext((uint)(int)vehicleModelId, (ushort)vehicleIp, isFromCareer);
            IDrasarioLogger.Log<GCU3Tags.Leaderboards>( message: $"[TimeAttackRaceModeModule] Basic context has been build with : model [{vehicleModelId}] - vehicle ip [{vehicleIp}] - isFromCareer [{isFromCareer}]");
            return true;
        }

        /// <summary>
        /// An empty vehicle list returns false at once; otherwise it returns true on the first
        /// entry equal by == to the given save data.
        /// </summary>
        private bool IsVehicleSaveDataFromCareer(VehicleSaveData currentVehicleSaveData)
        {
            var vehiclesInSaveData = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Vehicles;
            if (vehiclesInSaveData.Count <= 0)
            {
                return false;
            }

            foreach (var vehicleSaveData in vehiclesInSaveData)
            {
                if (vehicleSaveData == currentVehicleSaveData)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
