/*
 * Records and replays each racer's car dynamics so that recorded laps can be raced as ghosts. Each
 * added racer gets a step record handler in a shared RecordHandlerSystem. A dictionary maps the
 * racer to that handler's id and a playback scaling. Hero racers write their steps and all others
 * read them. One time record handler acts as the clock: it is registered with the rewind module
 * when one exists, and otherwise this module advances it. On every end-of-fixed-step callback,
 * each reading handler is moved to clock time multiplied by its scaling and stopped at its last
 * step, which raises RecordFinished. Records come from gzip files under streaming assets, from raw
 * bytes, or from Addressables ghost banks.
 */
using Drasario.Common;
using Drasario.Common.Record;
using Drasario.Core;
using Drasario.Vehicle;
using Drasario.Vehicle.Record;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Racing.Game
{
    /// <summary>
    /// A module that handles the ghost record system
    /// </summary>
    public class GhostRecordHandlerModule : IRaceModeModule
    {
        /// <summary>
        /// Passed to Serialize when encoding and when decoding, so records written by GetRecordData
        /// and read back by TryReadRecord or TryReadRecordAsync share one version.
        /// </summary>
        private const int RECORD_VERSION = 1;
        /// <summary>
        /// Capacity of the time handler's circular step list when no rewind module is present to
        /// supply FramesToRecord.
        /// </summary>
        private const int DEFAULT_TIME_HANDLER_MAX_FRAMES = 1500;

        /// <summary>
        /// First segment of the relative path built by GetRecordDirectoryRelativePath.
        /// </summary>
        private const string GHOST_RECORD_FOLDER_PATH = "GhostRecord";
        /// <summary>
        /// Prefix of the Addressables address of a ghost bank, e.g. race "Canyon" gives
        /// "GhostBank_Canyon".
        /// </summary>
        private const string GHOST_BANK_ASSET_NAME = "GhostBank_";

        /// <summary>
        /// Looked up in OnGameModePreStart, which logs an error when the game mode has no such
        /// module.
        /// </summary>
        private RacersManagementModule _racersManagementModule;
        private RecordHandlerSystem<FrameDynamicsStepRecordHandler<StepList<CarFrameDynamicsStep>>> _recordHandlerSystem;
        /// <summary>
        /// The value is a class, so changing HandlerScaling on a value fetched with TryGetValue
        /// updates the stored entry without writing it back.
        /// </summary>
        private Dictionary<Racing.Racer.IRacer, HandlerIdAndScaling> _dictionaryHandlerIdRacer;

        private RaceModeRecordModule _rewindModule;
        /// <summary>
        /// Set only when OnGameModePreStart finds a rewind module. It decides whether this module
        /// advances, pauses, resumes and clears the time handler itself.
        /// </summary>
        private bool _usesRewind;
        private Drasario.DOTS.EndFixedStepSimulationCallbackSystem _endFixedStepSimulationCallbackSystem;

        /// <summary>
        /// Shared clock for every reading handler. Its Time multiplied by a racer's HandlerScaling
        /// gives that racer's playback position.
        /// </summary>
        private Ghosts.GhostTimeRecordHandler<StepCircularList<Ghosts.GhostTimeStep>> _timeRecordHandler;

        private Action<Racing.Racer.IRacer> _recordFinishedEvent;
        public event Action<Racing.Racer.IRacer> RecordFinished
        {
            add
            {
                // Removing before adding keeps at most one subscription per delegate, so
                // subscribing the same handler twice does not make it fire twice.
                _recordFinishedEvent -= value;
                _recordFinishedEvent += value;
            }
            remove => _recordFinishedEvent -= value;
        }

        #region Life Cycle

        /// <summary>
        /// The handler system and the dictionary are created here so that racers can be added
        /// before OnGameModePreStart runs.
        /// </summary>
        public GhostRecordHandlerModule(Core.Game.IGameMode gameMode) : base(gameMode)
        {
            _recordHandlerSystem = new RecordHandlerSystem<FrameDynamicsStepRecordHandler<StepList<CarFrameDynamicsStep>>>();
            _dictionaryHandlerIdRacer = new Dictionary<Racing.Racer.IRacer, HandlerIdAndScaling>();
        }

        /// <summary>
        /// Releases subscriptions and handlers. The fixed-step callback is not removed here;
        /// OnGameModeStop removes it.
        /// </summary>
        public override void Delete()
        {
            base.Delete();

            RaceMode raceMode = GameMode as RaceMode;
            if (raceMode != null)
            {
                raceMode.RaceStarted -= OnRaceStarted;
            }

            if (_rewindModule != null)
            {
                _rewindModule.RemoveRecordHandler(this);
                _rewindModule.ReadStopped -= OnRewindStopped;
                _rewindModule = null;
            }
          
            if (_timeRecordHandler != null)
            {
                _timeRecordHandler.Delete();
                _timeRecordHandler = null;
            }

            if (_dictionaryHandlerIdRacer != null)
            {
                _dictionaryHandlerIdRacer.Clear();
                _dictionaryHandlerIdRacer = null;
            }

            if (_recordHandlerSystem != null)
            {
                // Every handler is stopped before the system is deleted.
                _recordHandlerSystem.StopAll();
                _recordHandlerSystem.Delete();
                _recordHandlerSystem = null;
            }

            _racersManagementModule = null;
            _recordFinishedEvent = null;
        }

        /// <summary>
        /// Subscribed to the end-of-fixed-step callback system, so playback and recording advance
        /// once per fixed simulation step with that step's delta.
        /// </summary>
        private void OnDynamicsSystemFixedUpdated(float deltaTime) => UpdateRecordHandler(deltaTime);

        #endregion

        #region Overriden Methods

        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            if (!GameMode.TryGetFirstModuleOfType(out _racersManagementModule))
            {
                IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, "This gameMode should have a RacerManagementModule");
            }

            // The rewind module is optional, and its presence selects who drives the time handler.
            GameMode.TryGetFirstModuleOfType(out _rewindModule);
            if (_rewindModule != null)
            {
                // The capacity matches the rewind module's FramesToRecord so that the time history
                // covers the same window as the rewind.
                _timeRecordHandler = new Ghosts.GhostTimeRecordHandler<StepCircularList<Ghosts.GhostTimeStep>>(_rewindModule.FramesToRecord);
                _rewindModule.AddRecordHandler(this, _timeRecordHandler); // Handle Rewind but does not own it
                _rewindModule.ReadStopped += OnRewindStopped;

                _usesRewind = true;
            }
            else
            {
                _timeRecordHandler = new Ghosts.GhostTimeRecordHandler<StepCircularList<Ghosts.GhostTimeStep>>(DEFAULT_TIME_HANDLER_MAX_FRAMES);
            }

            RaceMode.RaceStarted += OnRaceStarted;

            // Worlds and Systems
            var udotsWorld = Drasario.DOTS.CommonDOTSManager.Instance.GetMainWorld();
            // GetOrCreateSystemManaged creates the callback system in the main world if it does
            // not exist yet.
            _endFixedStepSimulationCallbackSystem = udotsWorld.GetOrCreateSystemManaged<DOTS.EndFixedStepSimulationCallbackSystem>();
            _endFixedStepSimulationCallbackSystem.UpdateHandler += OnDynamicsSystemFixedUpdated;
        }

        public override void OnGameModeStop()
        {
            base.OnGameModeStop();

            _recordHandlerSystem.StopAll();

            if (RaceMode != null)
            {
                RaceMode.RaceStarted -= OnRaceStarted;
            }

            if (_endFixedStepSimulationCallbackSystem != null)
            {
                _endFixedStepSimulationCallbackSystem.UpdateHandler -= OnDynamicsSystemFixedUpdated;
                _endFixedStepSimulationCallbackSystem = null;
            }
        }

        /// <summary>
        /// Pauses every step handler. The time handler is paused here only when no rewind module
        /// holds it.
        /// </summary>
        public override void OnGameModePaused()
        {
            base.OnGameModePaused();

            _recordHandlerSystem.PauseAll();

            if (!_usesRewind)
            {
                _timeRecordHandler.Pause();
            }
        }

        public override void OnGameModeResumed()
        {
            base.OnGameModeResumed();

            _recordHandlerSystem.ResumeAll();

            if (!_usesRewind)
            {
                _timeRecordHandler.Resume();
            }
        }

        /// <summary>
        /// Starts every handler at race start. Running reading handlers have graphical smoothing
        /// turned back on. Without a rewind module, time steps recorded before the start are
        /// discarded.
        /// </summary>
        private void OnRaceStarted()
        {
            _recordHandlerSystem.RunAll();

            foreach ((Racing.Racer.IRacer _, HandlerIdAndScaling scaling) in _dictionaryHandlerIdRacer)
            {
                FrameDynamicsStepRecordHandler<StepList<CarFrameDynamicsStep>> stepHandler = _recordHandlerSystem.Get(scaling.HandlerId);
                // Only handlers that replay a record (Write false) and that actually entered the
                // Running state are changed.
                if (stepHandler.Write == false && stepHandler.State == RecordHandlerState.Running)
                {
                    stepHandler.Dynamics.DontApplyGraphicalSmoothing = false;
                }
            }

            if (!_usesRewind)
            {
                _timeRecordHandler.ClearSteps();
            }
        }

        /// <summary>
        /// After a rewind finishes reading, handlers that are not running are moved to the rewound
        /// time and restarted, unless they are already at their last step. In that case
        /// RecordFinished is raised for their racer.
        /// </summary>
        private void OnRewindStopped()
        {
            foreach ((Racing.Racer.IRacer unit, HandlerIdAndScaling handlerScaling) in _dictionaryHandlerIdRacer)
            {
                FrameDynamicsStepRecordHandler<StepList<CarFrameDynamicsStep>> stepHandler = _recordHandlerSystem.Get(handlerScaling.HandlerId);

                // Let's not modify the counters that are recording at this point
                if (stepHandler.State != RecordHandlerState.Running)
                {
                    // For example, a clock of 10 s with scaling 1.5 moves the handler to 15 s of
                    // its record.
                    stepHandler.SetStepIndexAndRatio(_timeRecordHandler.Time * handlerScaling.HandlerScaling);

                    // For example, with 100 steps an index of 98 restarts playback, while an index
                    // of 99 counts as finished.
                    if (stepHandler.CurrentStepIndex < stepHandler.StepsCount - 1)
                    {
                        stepHandler.Run();
                        continue;
                    }

                    _recordFinishedEvent?.Invoke(unit);
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a handler on the racer's vehicle dynamics with a capacity of 108000 steps and
        /// hooks its run and stop events to toggle smoothing. Only the hero racer writes.
        /// Dictionary.Add throws if the racer was already added.
        /// </summary>
        public void AddRecordHandler(Racing.Racer.IRacer racer)
        {
            // Here start and last step in record may not be the same if rewind has been used
            var recordHandler = new FrameDynamicsStepRecordHandler<StepList<CarFrameDynamicsStep>>(
                                                                racer.VehicleActor.DynamicsModule.Dynamics, ControlMode.Input, true, 108000);

            recordHandler.RunEventHandler += OnRecordHandlerRun;
            recordHandler.StopEventHandler += OnRecordHandlerStopped;

            // The id returned by the system is the only link between the racer and its handler,
            // through the dictionary.
            int handlerId = _recordHandlerSystem.Add(recordHandler);

            if (racer.Data.RacerCreationData.IsHero == false)
            {
                recordHandler.Write = false;
            }
            else
            {
                recordHandler.Write = true;
            }

            // Scaling starts at 1, which is real-time playback, until a read call replaces it.
            var handlerIdAndScaling = new HandlerIdAndScaling()
            {
                HandlerId = handlerId,
                HandlerScaling = 1f
            };

            _dictionaryHandlerIdRacer.Add(racer, handlerIdAndScaling);

            return;
        }

        /// <summary>
        /// The events are unhooked before Stop, so this stop no longer reaches
        /// OnRecordHandlerStopped. The handler is then removed from both the system and the
        /// dictionary.
        /// </summary>
        public void RemoveRecordHandler(Racing.Racer.IRacer racer)
        {
            if (_dictionaryHandlerIdRacer.TryGetValue(racer, out HandlerIdAndScaling variables))
            {
                int handlerId = variables.HandlerId;

                var recordHandler = _recordHandlerSystem.Get(handlerId);
                recordHandler.RunEventHandler -= OnRecordHandlerRun;
                recordHandler.StopEventHandler -= OnRecordHandlerStopped;

                _recordHandlerSystem.Stop(handlerId);
                _recordHandlerSystem.Remove(handlerId);
                _dictionaryHandlerIdRacer.Remove(racer);
            }
            else
            {
                IDrasarioLogger.LogWarning<RacingTags.Ghost>(GetType().Name, "Trying to remove a record handler from a racer but couldn't find it in the record handler list: " + racer.VehicleActor.name);
            }
        }

        /// <summary>
        /// Switches an existing handler between recording and replaying, optionally wiping its
        /// steps. The run state is not changed. Returns false only when the racer is unknown.
        /// </summary>
        public bool TryRestartHandlerForRacer(Racing.Racer.IRacer racer, bool write, bool clearSteps)
        {
            if (!_dictionaryHandlerIdRacer.TryGetValue(racer, out HandlerIdAndScaling scaling))
            {
                IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, " couldn't find racer" + racer.Id + " in the record handler dictionnary of racer");
                return false;
            }

            IStepRecordHandler dynamicRecordHandler = _recordHandlerSystem.Get(scaling.HandlerId);
            dynamicRecordHandler.Write = write;
            if (clearSteps)
            {
                dynamicRecordHandler.ClearSteps();
            }
            return true;
        }

        /// <summary>
        /// Try read a record from a file.
        /// </summary>
        /// <param name="racer">Racer related for this.</param>
        /// <param name="recordRelativePath">Relative path of the ghost record. Should have been generated from GetRecordDirectoryRelativePath().</param>
        /// <param name="scaling">Scaling used to speed up read record. Represent time in update/1f.</param>
        public async Task<bool> TryReadRecordAsync(Racing.Racer.IRacer racer, string recordRelativePath, float scaling)
        {
            if (!_dictionaryHandlerIdRacer.TryGetValue(racer, out HandlerIdAndScaling scalingObject))
            {
                IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, " couldn't find racer" + racer.Id + " in the record handler dictionnary of racer");
                return false;
            }

            int handlerId = scalingObject.HandlerId;
            // The scaling is stored on the shared entry, so UpdateRecordHandler, OnRewindStopped
            // and GetRecordTimeInSecondsAtPercent use it from now on.
            scalingObject.HandlerScaling = scaling;

            FrameDynamicsStepRecordHandler<StepList<CarFrameDynamicsStep>> stepRecordHandler = _recordHandlerSystem.Get(handlerId);
            // The handler is switched to reading before decoding, so the loaded steps are replayed
            // and not overwritten.
            stepRecordHandler.Write = false;

            // Load the binary record from the given path.
            string filePath = GetPlatformDependantRecordAbsolutePath(recordRelativePath);
            Task<byte[]> loadTask = Drasario.Core.FileSystem.LocalFileManager.LoadStreamedRawDataAtPathAsync(filePath);
            try
            {
                byte[] compressedData = await loadTask;
                if (compressedData != null)
                {
                    // File data is gzip-compressed. A decompression or decoding failure throws and
                    // is caught below, so the method returns false instead of propagating it.
                    var binaryDecoder = new Serialization.BinaryDecoder(Decompress(compressedData));
                    binaryDecoder.Open();
                    stepRecordHandler.Serialize(binaryDecoder, RECORD_VERSION);

                    // Playback starts immediately after a successful load.
                    stepRecordHandler.Run();
                    binaryDecoder.Close();

                    return true;
                }
                else
                {
                    IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, " compressedData from file " + filePath + " is null!");
                    return false;
                }
            }
            catch (Exception e)
            {
                IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, " loading streamed raw data at path " + filePath + " failed with exception: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Unlike the async variant, the bytes are decoded as-is with no gzip step, the handler is
        /// not started here, and decoding exceptions reach the caller.
        /// </summary>
        public bool TryReadRecord(Racing.Racer.IRacer racer, byte[] recordData, float scaling)
        {
            if (!_dictionaryHandlerIdRacer.TryGetValue(racer, out HandlerIdAndScaling scalingObject))
            {
                IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, " couldn't find racer" + racer.Id + " in the record handler dictionnary of racer");
                return false;
            }

            int handlerId = scalingObject.HandlerId;
            scalingObject.HandlerScaling = scaling;

            FrameDynamicsStepRecordHandler<StepList<CarFrameDynamicsStep>> stepRecordHandler = _recordHandlerSystem.Get(handlerId);

            stepRecordHandler.Write = false;

            var binaryDecoder = new Serialization.BinaryDecoder(recordData);
            binaryDecoder.Open();
            stepRecordHandler.Serialize(binaryDecoder, RECORD_VERSION);
            binaryDecoder.Close();

            return true;
        }

        /// <summary>
        /// Returns the race's ghost bank, or null when no resource location exists for its address.
        /// </summary>
        public async Task<Ghosts.GhostRecordBank> LoadGhosts(string raceName)
        {
            string address = GetAssetAddress(raceName);

            // Check if resource locations exist before loading the actual asset
            var op = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(address);
            await op.Task;

            // Checking the locations first means a missing bank is logged and returns null,
            // instead of a failing asset load.
            if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded && op.Result.Count > 0)
            {
                // No need to release this after as it permanently uses this
                return await UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Ghosts.GhostRecordBank>(address).Task;
            }

            IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, "Couldn't load ghost bank for race: " + raceName + ". Failed with exception: " + op.OperationException?.ToString());
            return null;
        }

        /// <summary>
        /// Encodes the racer's steps uncompressed, in the same layout TryReadRecord accepts.
        /// Returns null for an unknown racer.
        /// </summary>
        public byte[] GetRecordData(Racing.Racer.IRacer racer)
        {
            if (_dictionaryHandlerIdRacer.TryGetValue(racer, out HandlerIdAndScaling scaling))
            {
                int handlerId = scaling.HandlerId;
                var stepRecordHandler = _recordHandlerSystem.Get(handlerId);

                var binaryEncoder = new Serialization.BinaryEncoder();
                binaryEncoder.Open();
                stepRecordHandler.Serialize(binaryEncoder, RECORD_VERSION);

                byte[] byteArray = binaryEncoder.ToArray();
                binaryEncoder.Close();

                return byteArray;
            }

            IDrasarioLogger.LogWarning<RacingTags.Ghost>(GetType().Name, "Trying to get the record data from a racer but couldn't find it in the record handler list: " + racer.VehicleActor.name);
            return null;
        }

        /// <summary>
        /// Returns the time of the final step as stored, with no division by scaling. Returns -1
        /// when the racer is unknown or the record is empty.
        /// </summary>
        public float GetRecordLastStepTimeInSeconds(Racing.Racer.IRacer racer)
        {
            if (_dictionaryHandlerIdRacer.TryGetValue(racer, out HandlerIdAndScaling scaling))
            {
                int handlerId = scaling.HandlerId;
                var stepRecordHandler = _recordHandlerSystem.Get(handlerId);

                if (stepRecordHandler.StepsCount != 0)
                {
                    return stepRecordHandler.GetStepTime(stepRecordHandler.StepsCount - 1);
                }

                IDrasarioLogger.LogWarning<RacingTags.Ghost>(GetType().Name, "Trying to get the record last step time from a racer but the record was empty: " + racer.VehicleActor.name);
                return -1f;
            }

            IDrasarioLogger.LogWarning<RacingTags.Ghost>(GetType().Name, "Trying to get the record last step time from a racer but couldn't find it in the record handler list: " + racer.VehicleActor.name);
            return -1f;
        }
        
        public float GetRecordTimeInSecondsAtPercent(Racing.Racer.IRacer racer, float percentageOfRecord)
        {
            if (_dictionaryHandlerIdRacer.TryGetValue(racer, out HandlerIdAndScaling scaling))
            {
                int handlerId = scaling.HandlerId;
                var stepRecordHandler = _recordHandlerSystem.Get(handlerId);

                if (stepRecordHandler.StepsCount == 0)
                {
                    IDrasarioLogger.LogWarning<RacingTags.Ghost>(GetType().Name, "Trying to get the time at percent for a racer but the record was empty: " + racer.VehicleActor.name);
                    return -1f;
                }

                // The cast truncates. For example, 201 steps at 0.5 gives step 100. With scaling
                // 2, that step's time is then halved.
                int targetStep = (int)((stepRecordHandler.StepsCount - 1) * percentageOfRecord);
                return stepRecordHandler.GetStepTime(targetStep) / _dictionaryHandlerIdRacer[racer].HandlerScaling;
            }

            IDrasarioLogger.LogWarning<RacingTags.Ghost>(GetType().Name, "Trying to get the time at percent for a racer but couldn't find it in the record handler list: " + racer.VehicleActor.name);
            return -1f;
        }

        ///<summary>Return GhostRecord/trackName/vehicleName/ built with the platform dependent directory separator.</summary>
        public string GetRecordDirectoryRelativePath(string trackName, string vehicleName)
        {
            // For example, track "Track" and vehicle "Car" with '/' as separator give
            // "GhostRecord/Track/Car/", ending with a separator.
            var relativeStringBuilder = new StringBuilder(64);
            relativeStringBuilder.Append(GHOST_RECORD_FOLDER_PATH);
            relativeStringBuilder.Append(Path.DirectorySeparatorChar);
            relativeStringBuilder.Append(trackName);
            relativeStringBuilder.Append(Path.DirectorySeparatorChar);
            relativeStringBuilder.Append(vehicleName);
            relativeStringBuilder.Append(Path.DirectorySeparatorChar);
            return relativeStringBuilder.ToString();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs once per fixed step. It does nothing while the rewind module is reading. Otherwise
        /// it advances the clock when this module owns it, moves each reading handler to its scaled
        /// time, stops finished ones, and then updates every handler.
        /// </summary>
        private void UpdateRecordHandler(float deltaTime)
        {
            // Rewinding!
            if (_rewindModule != null && _rewindModule.IsReading)
            {
                return;
            }

            // In case we want to use record and we don't care about a rewind module, we have to update the time ourselves.
            if (!_usesRewind)
            {
                if (_timeRecordHandler.State == RecordHandlerState.Running)
                {
                    _timeRecordHandler.Execute(deltaTime);
                }
            }

            foreach ((Racing.Racer.IRacer unit, HandlerIdAndScaling handlerIdAndScaling) in _dictionaryHandlerIdRacer)
            {
                var stepHandler = _recordHandlerSystem.Get(handlerIdAndScaling.HandlerId);
                if (stepHandler.Write == false && stepHandler.State == RecordHandlerState.Running)
                {
                    // For example, a clock of 4 s with scaling 1.5 reads the record at 6 s, so the
                    // ghost runs faster than real time.
                    float time = (_timeRecordHandler.Time * handlerIdAndScaling.HandlerScaling);
                    stepHandler.SetStepIndexAndRatio(time);

                    // Stop it passed last step
                    if (stepHandler.CurrentStepIndex >= (stepHandler.StepsCount - 1))
                    {
                        // Stopping leaves the Running state, so on later steps this handler is
                        // skipped and RecordFinished fires once per playback.
                        stepHandler.Stop();
                        _recordFinishedEvent?.Invoke(unit);
                    }
                }
            }

            // Update all units
            _recordHandlerSystem.Update(deltaTime);
        }

        /// <summary>
        /// Smoothing is enabled while a handler runs, and OnRecordHandlerStopped disables it again.
        /// </summary>
        private void OnRecordHandlerRun(bool write, Drasario.Vehicle.Dynamics dynamics)
        {
            dynamics.DontApplyGraphicalSmoothing = false;
        }

        private void OnRecordHandlerStopped(bool write, Drasario.Vehicle.Dynamics dynamics)
        {
            dynamics.DontApplyGraphicalSmoothing = true;
        }

        /// <summary>
        /// Joins the streaming assets path and the relative path with the platform separator, then
        /// normalizes the result through Paths.NormalizePath.
        /// </summary>
        private string GetPlatformDependantRecordAbsolutePath(string recordRelativePath)
        {
            var absoluteStringBuilder = new StringBuilder();

            absoluteStringBuilder.Clear();
            absoluteStringBuilder.Append(Application.streamingAssetsPath);
            absoluteStringBuilder.Append(Path.DirectorySeparatorChar);
            absoluteStringBuilder.Append(recordRelativePath);
            return Paths.NormalizePath(absoluteStringBuilder.ToString());
        }

        public string GetAssetAddress(string raceName)
        {
            return GHOST_BANK_ASSET_NAME + raceName;
        }

        /// <summary>
        /// Decompresses the whole gzip payload into memory. Data that is not valid gzip throws from
        /// CopyTo.
        /// </summary>
        private byte[] Decompress(byte[] compressedData)
        {
            using (var compressedStream = new MemoryStream(compressedData))
            using (var decompressedStream = new MemoryStream())
            using (var gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
            {
                gzipStream.CopyTo(decompressedStream);
                return decompressedStream.ToArray();
            }
        }
        #endregion

        #region Private subclass

        /// <summary>
        /// A class rather than a struct, so updates made through a dictionary lookup persist.
        /// </summary>
        private class HandlerIdAndScaling
        {
            public int HandlerId;
            public float HandlerScaling;
        }

        #endregion
    }
}
