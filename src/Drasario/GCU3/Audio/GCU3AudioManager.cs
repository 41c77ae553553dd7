/*
 * Runs FMOD mixer snapshots on top of the base FMOD audio manager. A neutral snapshot plays by
 * default. Pause, race-end and reverb snapshots are started and stopped on demand, each call
 * passing a caller-chosen key object. While any key is registered in the shared preventer, the
 * neutral snapshot stays stopped, and a stop call that empties the preventer restarts it. Start
 * must run before any Try* call, because those calls read the neutral instance and the preventer
 * that Start creates. OnDestroy stops and releases every instance immediately.
 */
using Drasario.Common;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

namespace Drasario.GCU3.Audio
{
    /// <summary>
    /// GCU3 specific <see cref="Drasario.Core.Audio.FMOD.AudioManagerFMOD"/> class
    /// </summary>
    public sealed class GCU3AudioManager : Drasario.Core.Audio.FMOD.AudioManagerFMOD
    {
        #region Fields

        /// <summary>
        /// Fade mode for stopping the neutral snapshot when another snapshot starts, and for
        /// stopping on-demand snapshots. OnDestroy and reverb replacement use IMMEDIATE instead.
        /// </summary>
        [Header("Snapshots")]
        [SerializeField] private STOP_MODE _snapshotStopMode;
        [SerializeField] private EventReference _neutralSnapshotEventRef = default;
        [SerializeField] private EventReference _pauseSnapshotEventRef = default;
        [SerializeField] private EventReference _raceEndSnapshotEventRef = default;

        // runtime
        private EventInstance? _neutralSnapshotInstance = null;
        /// <summary>
        /// Keys currently holding the neutral snapshot off. It is shared by all three snapshot
        /// kinds and a key is added only once, so if one key starts both pause and reverb, stopping
        /// pause removes it and can restart neutral while reverb still runs.
        /// </summary>
        private Preventer<object> _neutralSnapshotPreventer;
        private EventInstance? _pauseSnapshotInstance = null;
        private EventInstance? _reverbSnapshotInstance = null;
        private EventInstance? _raceEndSnapshotInstance = null;

        #endregion

        #region Behaviour

        /// <summary>
        /// Null when the scene singleton is an AudioManagerFMOD that is not this subclass.
        /// </summary>
        public static GCU3AudioManager Instance => BaseSceneSingleton<Drasario.Core.Audio.FMOD.AudioManagerFMOD, SingletonNotAutoCreatable>.Instance as GCU3AudioManager;

        /// <summary>
        /// Null when the configured settings are not the GCU3 type.
        /// </summary>
        public GCU3VehicleCommonSoundEventSettings VehicleCommonSoundEventSettings => BaseSceneSingleton<Drasario.Core.Audio.FMOD.AudioManagerFMOD, SingletonNotAutoCreatable>.Instance.VehicleCommonSoundEventSettings as GCU3VehicleCommonSoundEventSettings;

        protected override void OnDestroy()
        {
            // Each instance is stopped and released, then cleared, so a second teardown finds
            // nothing to stop.
            if (_neutralSnapshotInstance != null)
            {
                StopSnapshotInstance(_neutralSnapshotInstance.Value, STOP_MODE.IMMEDIATE);
                _neutralSnapshotInstance = null;
            }
            if (_reverbSnapshotInstance != null)
            {
                StopSnapshotInstance(_reverbSnapshotInstance.Value, STOP_MODE.IMMEDIATE);
                _reverbSnapshotInstance = null;
            }
            if (_pauseSnapshotInstance != null)
            {
                StopSnapshotInstance(_pauseSnapshotInstance.Value, STOP_MODE.IMMEDIATE);
                _pauseSnapshotInstance = null;
            }
            if (_raceEndSnapshotInstance != null)
            {
                StopSnapshotInstance(_raceEndSnapshotInstance.Value, STOP_MODE.IMMEDIATE);
                _raceEndSnapshotInstance = null;
            }
            if (_neutralSnapshotPreventer != null)
            {
                _neutralSnapshotPreventer.Delete();
                _neutralSnapshotPreventer = null;
            }

            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();

            // The neutral snapshot is created and started at once, so it is audible until a
            // snapshot is started.
            _neutralSnapshotInstance = RuntimeManager.CreateInstance(_neutralSnapshotEventRef);
            _neutralSnapshotInstance.Value.start();

            _pauseSnapshotInstance = RuntimeManager.CreateInstance(_pauseSnapshotEventRef);
            // Pause and race-end instances are created up front but left stopped, so their Try*
            // methods find a non-null instance. Reverb has no instance until
            // TryStartReverbSnapshot, so TryStopReverbSnapshot returns false before then.
            _pauseSnapshotInstance.Value.stop(STOP_MODE.IMMEDIATE);

            _raceEndSnapshotInstance = RuntimeManager.CreateInstance(_raceEndSnapshotEventRef);
            _raceEndSnapshotInstance.Value.stop(STOP_MODE.IMMEDIATE);

            _neutralSnapshotPreventer = new Preventer<object>();
        }

        /// <summary>
        /// Stops neutral with the configured mode, starts the given snapshot and registers the key.
        /// A null instance returns false and leaves neutral untouched. The key is registered even
        /// when an FMOD call fails, and true needs both calls to return OK.
        /// </summary>
        private bool TryStartSnapshot(object preventer, ref EventInstance? snapshotInstance)
        {
            if (snapshotInstance == null)
            {
                return false;
            }
            else
            {
                var neutralResult = _neutralSnapshotInstance.Value.stop(_snapshotStopMode);
                var result = snapshotInstance.Value.start();
                if (!_neutralSnapshotPreventer.Contains(preventer))
                {
                    _neutralSnapshotPreventer.Add(preventer);
                }
                return neutralResult == FMOD.RESULT.OK && result == FMOD.RESULT.OK;
            }
        }

        /// <summary>
        /// Unregisters the key before stopping the snapshot, so that the emptiness check below sees
        /// the current set. Neutral restarts only when no keys remain and it is neither PLAYING nor
        /// STARTING. If its playback state cannot be read, it is not restarted and the neutral part
        /// still counts as OK.
        /// </summary>
        private bool TryStopSnapshot(object preventer, ref EventInstance? snapshotInstance)
        {
            if (snapshotInstance == null)
            {
                return false;
            }
            else
            {
                if (_neutralSnapshotPreventer.Contains(preventer))
                {
                    _neutralSnapshotPreventer.Remove(preventer);
                }
                var result = snapshotInstance.Value.stop(_snapshotStopMode);

                var neutralResult = FMOD.RESULT.OK;
                if (_neutralSnapshotPreventer.IsEmpty() && _neutralSnapshotInstance != null)
                {
                    if (_neutralSnapshotInstance.Value.getPlaybackState(out var state) == FMOD.RESULT.OK && state != PLAYBACK_STATE.PLAYING && state != PLAYBACK_STATE.STARTING)
                    {
                        neutralResult = _neutralSnapshotInstance.Value.start();
                    }
                }

                return result == FMOD.RESULT.OK && neutralResult == FMOD.RESULT.OK;
            }
        }

        public bool TryStartPauseSnapshot(object preventer) => TryStartSnapshot(preventer, ref _pauseSnapshotInstance);

        public bool TryStopPauseSnapshot(object preventer) => TryStopSnapshot(preventer, ref _pauseSnapshotInstance);

        /// <summary>
        /// Any previous reverb instance is stopped at once and released, and a new one is created
        /// from the given reference, so each call can switch to a different reverb event.
        /// </summary>
        public bool TryStartReverbSnapshot(object preventer, EventReference reverbEventRef)
        {
            if (_reverbSnapshotInstance != null)
            {
                StopSnapshotInstance(_reverbSnapshotInstance.Value, STOP_MODE.IMMEDIATE);
            }
            _reverbSnapshotInstance = RuntimeManager.CreateInstance(reverbEventRef);
            return TryStartSnapshot(preventer, ref _reverbSnapshotInstance);
        }

        public bool TryStopReverbSnapshot(object preventer) => TryStopSnapshot(preventer, ref _reverbSnapshotInstance);

        public bool TryStartRaceEndSnapshot(object preventer) => TryStartSnapshot(preventer, ref _raceEndSnapshotInstance);

        public bool TryStopRaceEndSnapshot(object preventer) => TryStopSnapshot(preventer, ref _raceEndSnapshotInstance);

        /// <summary>
        /// Stops with the given mode, then releases the instance. It is used for every snapshot,
        /// not only reverb.
        /// </summary>
        private void StopSnapshotInstance(EventInstance reverbInstance, STOP_MODE mode)
        {
            reverbInstance.stop(mode);
            reverbInstance.release();
        }

        #endregion
    }
}
