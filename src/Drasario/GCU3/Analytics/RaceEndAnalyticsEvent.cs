/*
 * Collects and sends one race_end analytics event for each finished race. When a race mode starts,
 * OnGameModeStarted subscribes to RaceFinished and records what is known up front: mode category,
 * mode type name, track, car, preset kit, weather and whether the track is reversed.
 * OnRaceFinished fills in the outcome, position, time, camera, controller, assistance settings and
 * wallet balances from the racer, input manager and save modules. It then calls SendEvent, which
 * writes every field through SerializeInternal. OnGameModeStopped unsubscribes and drops the
 * stored race mode that OnRaceFinished relies on.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Game.Save;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.CinemachineCamera;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Serialization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using InputManager = Drasario.Core.Inputs.InputManager;

namespace Drasario.GCU3.Analytics
{
    public sealed class RaceEndAnalyticsEvent : IBaseGameModeChangedAnalyticsEvent
    {
        private string _mode = string.Empty;
        private string _gameMode = string.Empty;
        private bool _giveUp = false;
        private bool _splitscreen = false;
        private int _brakeAssistance = 0;
        private int _steeringAssistance = 0;
        private int _driftAssistance = 0;
        private string _cameraUsed = string.Empty;
        private string _controller = string.Empty;
        private int _trackId = -1;
        private string _carName = string.Empty;
        private int _carPowerIndicator = 0;
        private string _raceResult = string.Empty;
        private int _position = 0;
        private int _time = 0;
        private int _walletStaff = 0;
        private int _walletStructure = 0;
        private int _walletElectronics = 0;
        private int _walletComponents = 0;
        private int _walletPrototype = 0;
        private int _walletCredits = 0;
        private string _carFreeplayKit = string.Empty;
        private string _climat = string.Empty;
        private bool _reversedTrack = false;
        /// <summary>
        /// Set while a race mode is running; OnRaceFinished reads the racers module and the win
        /// state from it.
        /// </summary>
        private IGCU3RaceMode _raceMode;

        protected override string EventType => "race_end";

        public override void Dispose()
        {
            _raceMode = null;
            base.Dispose();
        }

        protected override void OnGameModeStarted(IGameMode mode)
        {
            if (mode is IGCU3RaceMode raceMode)
            {
                raceMode.RaceFinished += OnRaceFinished;
                _raceMode = raceMode;

                IReadOnlyList<PlayerRacerData> racerData = raceMode.RetrievePlayerRacerData<PlayerRacerData>();
                GCU3RaceModeData additionnalData = raceMode.RaceModeData as GCU3RaceModeData;

                // Freeplay and career handlers set the mode label. A career event counts as
                // optional when its description is an OptionalEventDescription. Any other handler
                // type leaves _mode as it was after an earlier race.
                switch (additionnalData.PostRaceHandler)
                {
                    case FreePlayPostRaceHandler:
                        _mode = "Freeplay";
                        break;

                    case CareerPostRaceHandler careerEvent:
                        GCU3StoryProgressionHelper.GetEventAndParentsDescription(careerEvent.EventUniqueId, out BookDescription _, out ChapterDescription _, out EventDescription eventDescription);
                        _mode = eventDescription is OptionalEventDescription ? "Career_Optional" : "Career_Mandatory";
                        break;

                    default:
                        break;
                }

                // Car and split-screen data come from the first player's racer data, and more than
                // one player entry means split-screen. The car name joins the gameplay name and
                // the model name with " - ".
                VehicleModel vehicleModel = racerData[0].VehicleSaveData.VehicleModel;
                // The track UID is cast to int and sent under the key track_name.
                _trackId = (int)raceMode.RaceModeData.Race.TrackUID;
                _gameMode = raceMode.GetType().Name; ;
                _splitscreen = racerData.Count > 1;
                _carName = vehicleModel.VehicleDescription.Gameplay.Name + " - " + vehicleModel.Name;

                // Only GCU3 vehicle save data carries a preset kit name; any other save data type
                // reports an empty kit.
                if (racerData[0].VehicleSaveData is GCU3VehicleSaveData gcu3VehicleSaveData)
                {
                    _carFreeplayKit = gcu3VehicleSaveData.VehiclePresetKitName;
                }
                else
                {
                    _carFreeplayKit = string.Empty;
                }

                // When the catalog has no description for this track, an error is logged and the
                // track is reported as not reversed.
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

                // Weather is only set for IGCU3Race races; for other races _climat keeps its
                // previous value.
                if (raceMode.RaceModeData.Race is IGCU3Race raceData)
                {
                    _climat = raceData.Weather.ToString();
                }
            }
        }

        protected override void OnGameModeStopped(IGameMode mode)
        {
            if (mode is IGCU3RaceMode raceMode)
            {
                // This pairs with the subscription in OnGameModeStarted, so a later mode does not
                // call back into this event.
                raceMode.RaceFinished -= OnRaceFinished;
                _raceMode = null;
            }
        }

        private void OnRaceFinished(bool gaveUp, float value)
        {
            _giveUp = gaveUp;

            // The first racer of type RacePlayer supplies the camera, power indicator, ranking and
            // time. In split-screen, only that racer is reported.
            IRacer racer = _raceMode.RacersManagementModule.GetFirstRacer(ActorType.RacePlayer);
            VehicleActor playerActor = racer.VehicleActor as VehicleActor;
            CinemachineRacingCamera racingCamera = racer.View.RacingCamera as CinemachineRacingCamera;
            var device = InputManager.Instance.MainDevice;

            _cameraUsed = racingCamera.CurrentViewHotspot.gameObject.name;
            // A mouse as the main device is reported as "Keyboard"; any other device reports its
            // own name.
            if (device is Mouse)
            {
                _controller = "Keyboard";
            }
            else
            {
                _controller = device.name;
            }

            _carPowerIndicator = (int)playerActor.StatisticsModule.LatestData.Ip;

            // HasWinRaceMode on the race mode decides Win versus Lose, separately from the
            // player's ranking stored in _position.
            _raceResult = _raceMode.HasWinRaceMode() ? "Win" : "Lose";
            _position = playerActor.RaceModule.RaceRanking;
            // Total time in seconds is multiplied by Constants.SToMS and truncated to an int.
            _time = (int)(racer.Progression.TotalTimeInSeconds * Constants.SToMS);

            GCU3PlayerSaveModule playerSaveModule = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            GCU3GameSaveData settings = SaveStrategy.Instance.GetModule<GCU3OptionsSaveModule>().OptionsSaveData.GameSaveData;
            CurrencyTypeDataMapper dataMapper = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataMapper>();
            IReadOnlyList<GCU3Currency> currencies = playerSaveModule.PlayerSaveData.Wallet.Currencies;

            // Assistance settings are scaled by 100 and truncated, so 0.75 becomes 75 and 0.333
            // becomes 33.
            _brakeAssistance = (int)(settings.AssistanceBraking * 100f);
            _steeringAssistance = (int)(settings.AssistanceStreering * 100f);
            _driftAssistance = (int)(settings.AssistanceDrift * 100f);
            // Each wallet currency is matched against the mapper's ids in order, and currencies
            // that match none are ignored. A wallet field whose currency is absent keeps the value
            // from an earlier race.
            foreach (GCU3Currency currency in currencies)
            {
                if (currency.CurrencyTypeId == dataMapper.MainCurrencyUid)
                {
                    _walletCredits = currency.Credits;
                }
                else if (currency.CurrencyTypeId == dataMapper.StructureUid)
                {
                    _walletStructure = currency.Credits;
                }
                else if (currency.CurrencyTypeId == dataMapper.ComponentsUid)
                {
                    _walletComponents = currency.Credits;
                }
                else if (currency.CurrencyTypeId == dataMapper.ElectronicsUid)
                {
                    _walletElectronics = currency.Credits;
                }
                else if (currency.CurrencyTypeId == dataMapper.PrototypeUid)
                {
                    _walletPrototype = currency.Credits;
                }
            }
            // Staff is the number of owned engineers, not a currency balance.
            _walletStaff = playerSaveModule.PlayerSaveData.OwnedEngineers.OwnedEngineers.Count;

            SendEvent();
        }

        /// <summary>
        /// These key names and their order define the sent payload, so renaming a key changes what
        /// the event reports.
        /// </summary>
        protected override void SerializeInternal(ISerializer serializer)
        {
            serializer.Serialize(ref _mode, "mode");
            serializer.Serialize(ref _gameMode, "game_mode");
            serializer.Serialize(ref _giveUp, "give_up");
            serializer.Serialize(ref _splitscreen, "splitscreen");
            serializer.Serialize(ref _brakeAssistance, "brake_assist");
            serializer.Serialize(ref _steeringAssistance, "steering_assist");
            serializer.Serialize(ref _driftAssistance, "drift_assist");
            serializer.Serialize(ref _cameraUsed, "camera_used");
            serializer.Serialize(ref _controller, "controller");
            serializer.Serialize(ref _trackId, "track_name");
            serializer.Serialize(ref _carName, "car_name");
            serializer.Serialize(ref _carPowerIndicator, "car_power_indicator");
            serializer.Serialize(ref _raceResult, "race_result");
            serializer.Serialize(ref _position, "position");
            serializer.Serialize(ref _time, "time");
            serializer.Serialize(ref _walletStaff, "wallet_staff");
            serializer.Serialize(ref _walletStructure, "wallet_structure");
            serializer.Serialize(ref _walletElectronics, "wallet_electronics");
            serializer.Serialize(ref _walletComponents, "wallet_components");
            serializer.Serialize(ref _walletPrototype, "wallet_prototype");
            serializer.Serialize(ref _walletCredits, "wallet_credits");
            serializer.Serialize(ref _carFreeplayKit, "car_freeplay_kit");
            serializer.Serialize(ref _climat, "climat");
            serializer.Serialize(ref _reversedTrack, "reversed_track");
        }
    }
}
