/*
 * Loads FMOD banks and event instances described in inspector lists, and plays, stops and queries
 * events by event reference or path. Initialized indexes the lists and hooks bank unloading to the
 * game mode stop, waiting up to three seconds for that manager. Once the FMOD runtime reports
 * ready, it preloads the flagged banks and events, polling for up to sixty seconds if FMOD is not
 * ready yet. Each EventRefItem holds one FMODEventHandler at a time, which PlaySound creates
 * lazily, recreates when invalid, and restarts only when it is not already playing.
 * FMODEventHandler wraps an EventInstance and its EventDescription, keeps the instance attached to
 * a transform for 3D position, and turns FMOD result codes into bool returns.
 */
using Drasario.Common;
using Drasario.Core.Game;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using Debug = Drasario.Common.Logger;

namespace Drasario.Core.Audio.FMOD
{
    /// <summary>
    /// Orchestrate all FMOD bank and sound loading as well as playback through the game.
    /// </summary>
    public class AudioManagerFMOD : IGenericManager<AudioManagerFMOD>
    {
        /// <summary>
        /// Seconds of unscaled time that PlugGameModeManagerCallback waits for a GameModeManager
        /// before giving up on bank unloading.
        /// </summary>
        private const float GAMEMODEMANAGER_INIT_TIMEOUT = 3;

        /// <summary>
        /// Banks authored in the inspector; the source for _banks and the fallback lookup by bank
        /// path in LoadBank(string).
        /// </summary>
        [SerializeField]
        private List<BankRefItem> _banksList;
        /// <summary>
        /// Events authored in the inspector; the pool PlaySound searches by GUID when an event is
        /// not yet in _soundEvents.
        /// </summary>
        [SerializeField]
        private List<EventRefItem> _soundEventList;
        [SerializeField, FMODUnity.BankRef]
        private string _defaultUIBank;

        [SerializeField]
        private VehicleCommonSoundEventSettings _vehicleCommonSoundEventSettings;

        /// <summary>
        /// Banks keyed by BankName, filled in Initialized.
        /// </summary>
        private Dictionary<string, BankRefItem> _banks;
        // Sounds that are loaded
        private Dictionary<GUID, EventRefItem> _soundEvents;

        /// <summary>
        /// Seconds of unscaled time that WaitFMODInitialization polls before it logs an error and
        /// skips preload.
        /// </summary>
        private float _initTimeout = 60;
        /// <summary>
        /// Set once FMOD is ready; StartPreload, PreloadAllBankEvents and PlaySound check it first.
        /// </summary>
        private bool _runtimeManagerInitialized;

        /// <summary>
        /// Default transform for instances created without one; assigned at the end of Initialized.
        /// </summary>
        private Transform _soundRoot;
        public string DefaultUIBank => _defaultUIBank;
        public VehicleCommonSoundEventSettings VehicleCommonSoundEventSettings => _vehicleCommonSoundEventSettings;

        /// <summary>
        /// Releases every event handler, drops bank event lists and both lookup tables, and
        /// unsubscribes from the game mode stop.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_banksList != null)
            {
                foreach (BankRefItem item in _banksList)
                {
                    item.Delete();
                }
                _banksList = null;
            }
            if (_soundEventList != null)
            {
                foreach (EventRefItem item in _soundEventList)
                {
                    item.Delete();
                }
                _soundEventList = null;
            }

            _defaultUIBank = null;

            _banks = null;
            _soundEvents = null;

            // Only unsubscribes while a GameModeManager exists; removing a handler that was never
            // added does nothing for a C# event.
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Builds the lookup tables, then starts the game-mode hook and preload; both inspector
        /// lists must be non-null here because the loops enumerate them.
        /// </summary>
        protected override void Initialized()
        {
            base.Initialized();

            _banks = new Dictionary<string, BankRefItem>();
            foreach (var bank in _banksList)
            {
                // Dictionary.Add throws ArgumentException if two banks share a BankName, which
                // aborts the rest of Initialized.
                _banks.Add(bank.BankName, bank);
            }
            _soundEvents = new Dictionary<GUID, EventRefItem>();
            foreach (var soundEvent in _soundEventList)
            {
                // The key is the GUID resolved from each event's name path, so two items resolving
                // to the same GUID throw here.
                _soundEvents.Add(soundEvent.EventGUID, soundEvent);
            }

            StartCoroutine(PlugGameModeManagerCallback());

            // When FMOD is already up, preload runs synchronously now; otherwise the coroutine
            // polls each frame.
            if (RuntimeManager.IsInitialized)
            {
                _runtimeManagerInitialized = true;
                StartPreload();
            }
            else
            {
                StartCoroutine(WaitFMODInitialization());
            }

            // Assigned after the preload above, so events preloaded synchronously in this call get
            // a null transform in LoadSoundEvent and are not attached to any object; preloads that
            // wait for FMOD run on later frames and use this transform.
            _soundRoot = transform;
        }

        /// <summary>
        /// Subscribes OnGameModeStopped, polling each frame for up to GAMEMODEMANAGER_INIT_TIMEOUT
        /// seconds if no GameModeManager exists yet; on timeout it logs an error, and game mode
        /// stops then unload nothing.
        /// </summary>
        private IEnumerator PlugGameModeManagerCallback()
        {
            if (!GameModeManager.HasInstance)
            {
                // We wait for the GameModeManager to be in the scene OR wait for timeout
                for (float waitingDuration = 0; waitingDuration < GAMEMODEMANAGER_INIT_TIMEOUT; waitingDuration += UnityEngine.Time.unscaledDeltaTime)
                {
                    // Yields before each check so the manager gets at least one frame to appear;
                    // unscaled time keeps the countdown moving when timeScale is zero.
                    yield return null;

                    if (GameModeManager.HasInstance)
                    {
                        break;
                    }
                }

                if (!GameModeManager.HasInstance)
                {
                    Debug.LogError(GetType().Name, "Couldn't find a GameModeManager, bank won't be unloaded on game mode stop.");
                    yield break;
                }
            }

            GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
        }

        /// <summary>
        /// Counts _initTimeout down by unscaled frame time, about 3600 frames at 60 fps for the
        /// default 60 seconds, then either logs the timeout or marks FMOD ready and preloads.
        /// </summary>
        private IEnumerator WaitFMODInitialization()
        {
            float time = _initTimeout;
            while (!RuntimeManager.IsInitialized && time > 0)
            {
                time -= UnityEngine.Time.unscaledDeltaTime;
                yield return null;
            }

            if (time <= 0f)
            {
                Debug.LogError(GetType().Name, "Unable to initialize AudioManager, Timeout reached (" + _initTimeout + ")");
            }
            else
            {
                _runtimeManagerInitialized = true;
                StartPreload();
            }
        }

        /// <summary>
        /// Unloads every bank not flagged ShouldPersist, by its bank path; handlers in _soundEvents
        /// are not touched here, and the loaded check in LoadBank lets a later load bring the bank
        /// back.
        /// </summary>
        private void OnGameModeStopped(IGameMode gameMode)
        {
            foreach (KeyValuePair<string, BankRefItem> bank in _banks)
            {
                BankRefItem bankItem = bank.Value;

                if (!bankItem.ShouldPersist)
                {
                    UnloadBank(bankItem.Bank);
                }
            }
        }

        //------------------------------------------------------------------------------------
        // Banks and Sounds Loading
        //------------------------------------------------------------------------------------
        #region Banks and Sounds Loading

        protected void StartPreload()
        {
            if (_runtimeManagerInitialized == false)
            {
                Debug.LogWarning(GetType().Name, "Won't preload banks and sounds, not initialized");
                return;
            }

            // Banks go first, so events preloaded next find their bank loaded; LoadSoundEvent
            // would also load it on demand.
            PreloadBanks();
            PreloadSoundEvents();
        }

        protected void PreloadBanks()
        {
            foreach (var bank in _banksList)
            {
                if (bank.ShouldPreload)
                {
                    LoadBank(bank);
                }
            }
        }

        protected void PreloadSoundEvents()
        {
            // Replaces the table built in Initialized with an empty one, so only events loaded
            // from here on are registered; the others are found again through _soundEventList when
            // PlaySound first asks for them.
            _soundEvents = new Dictionary<GUID, EventRefItem>();

            foreach (var soundEvent in _soundEventList)
            {
                if (soundEvent.ShouldPreload)
                {
                    LoadSoundEvent(soundEvent);
                }
            }
        }

        /// <summary>
        /// Loads each event listed on the bank; Events must be non-null, and BankRefItem.Delete
        /// sets it to null.
        /// </summary>
        protected void PreloadAllBankEvents(BankRefItem bankRef)
        {
            if (_runtimeManagerInitialized == false)
            {
                Debug.LogWarning(GetType().Name, "Won't preload sounds, not initialized");
                return;
            }

            foreach (var eventItemRef in bankRef.Events)
            {
                LoadSoundEvent(eventItemRef);
            }
        }

        /// <summary>
        /// Resolves by BankName first, then by bank path, so LoadSoundEvent can pass an event's
        /// bank path; an unknown id loads nothing and reports nothing.
        /// </summary>
        public void LoadBank(string bankId)
        {
            if (!_banks.TryGetValue(bankId, out BankRefItem bankRef))
            {
                bankRef = _banksList.Find(item => item.Bank == bankId);
            }
            if (bankRef != null)
            {
                LoadBank(bankRef);
            }
        }

        public void LoadBank(BankRefItem bankRef)
        {
            // Skipping banks that are already loaded keeps repeat calls cheap and stops
            // ShouldLoadEventsOnLoad from reloading events each time.
            if (RuntimeManager.HasBankLoaded(bankRef.Bank) == false)
            {
                // The true argument asks FMOD to load the bank's sample data along with its
                // metadata.
                RuntimeManager.LoadBank(bankRef.Bank, true);

                if (bankRef.ShouldLoadEventsOnLoad)
                {
                    PreloadAllBankEvents(bankRef);
                }
            }
        }

        protected void UnloadBank(string bankId)
        {
            RuntimeManager.UnloadBank(bankId);
        }

        /// <summary>
        /// Creates a fresh handler and instance for the event and registers it under its GUID; an
        /// event already registered returns true untouched unless forceReload is set. Returns false
        /// for a null item, an empty bank path, or an instance that fails to create, and in that
        /// last case the item already holds the new handler.
        /// </summary>
        public bool LoadSoundEvent(EventRefItem eventRef, Transform soundTransform = null, bool forceReload = false)
        {
            if (eventRef == null)
            {
                return false;
            }

            GUID guid = eventRef.EventGUID;
            if (forceReload || (_soundEvents.ContainsKey(guid) == false))
            {
                if (string.IsNullOrEmpty(eventRef.Bank))
                {
                    return false;
                }

                // Makes sure the owning bank is loaded before the instance is created from it.
                LoadBank(eventRef.Bank);

                FMODEventHandler eventHandler = new FMODEventHandler();
                // Replaces any previous handler on the item without calling Delete on it.
                eventRef.SetEventHandler(eventHandler);

                Transform sTransform = soundTransform == null ? _soundRoot : soundTransform;
                if (!eventHandler.TryCreateInstance(eventRef.Event, sTransform))
                {
                    return false;
                }

                // Guarded because forceReload reaches here for events already in the table.
                if (!_soundEvents.ContainsKey(guid))
                {
                    _soundEvents.Add(guid, eventRef);
                }
            }

            return true;
        }

        #endregion

        //------------------------------------------------------------------------------------
        // Sounds Playback
        //------------------------------------------------------------------------------------
        #region Sounds Playback

        public FMODEventHandler PlaySound(in EventReference @event, Transform sfxTransform = null)
        {
            // Returns null until FMOD is ready, and also when any load step below fails, so
            // callers must null-check the result.
            if (_runtimeManagerInitialized == false)
            {
                return null;
            }

            // Unregistered events are looked up in _soundEventList by GUID and loaded lazily with
            // the caller's transform.
            if (!_soundEvents.TryGetValue(@event.Guid, out EventRefItem soundItemRef))
            {
                // A missing table means the manager was torn down, and then lazy loading is skipped.
                if (_soundEvents == null)
                {
                    return null;
                }

                GUID guid = @event.Guid;
                // Find returns null when no item matches, and LoadSoundEvent turns that into a
                // false return here.
                soundItemRef = _soundEventList.Find(item => item.EventGUID == guid);
                if (!LoadSoundEvent(soundItemRef, sfxTransform))
                {
                    return null;
                }
            }

            // A registered handler can have lost its instance, for example after Delete or a
            // failed creation; forceReload builds a new one.
            if (!soundItemRef.EventHandler.IsValid())
            {
                if (!LoadSoundEvent(soundItemRef, sfxTransform, true))
                {
                    return null;
                }
            }

            // Starts only from STOPPED, STOPPING or SUSTAINING, so calling PlaySound while the
            // event is playing or starting leaves it running.
            soundItemRef.EventHandler.TryStartIfNotAlreadyStarted();

            return soundItemRef.EventHandler;
        }

        /// <summary>
        /// Converts the path to an EventReference and defers to the overload above.
        /// </summary>
        public FMODEventHandler PlaySound(string eventId, Transform soundTransform = null)
        {
            EventReference @event = RuntimeManager.PathToEventReference(eventId);
            return PlaySound(in @event, soundTransform);
        }

        /// <param name="stopMode">
        /// Use <see cref="STOP_MODE.ALLOWFADEOUT"/> to allow fadeout animations to play before 
        /// event is stopped. Use <see cref="STOP_MODE.IMMEDIATE"/> to stop immediately.
        /// </param>
        /// <seealso cref="STOP_MODE"/>
        public void StopSound(in EventReference @event, STOP_MODE stopMode = STOP_MODE.ALLOWFADEOUT)
        {
            // Only registered events can be stopped; an unknown GUID is ignored.
            if (!_soundEvents.TryGetValue(@event.Guid, out EventRefItem soundItemRef))
            {
                return;
            }

            // Stops only while PLAYING, STARTING or SUSTAINING, so once the event is stopping or
            // stopped a further call is ignored, including an IMMEDIATE stop issued during a
            // fade-out.
            soundItemRef.EventHandler?.TryStopIfNotAlreadyStopped(stopMode);
        }

        /// <param name="stopMode">
        /// Use <see cref="STOP_MODE.ALLOWFADEOUT"/> to allow fadeout animations to play before 
        /// event is stopped. Use <see cref="STOP_MODE.IMMEDIATE"/> to stop immediately.
        /// </param>
        /// <seealso cref="STOP_MODE"/>
        public void StopSound(string eventId, STOP_MODE stopMode = STOP_MODE.ALLOWFADEOUT)
        {
            var @event = RuntimeManager.PathToEventReference(eventId);
            StopSound(in @event, stopMode);
        }

        public bool IsSoundPlaying(in EventReference @event)
        {
            if (!_soundEvents.TryGetValue(@event.Guid, out EventRefItem soundItemRef))
            {
                return false;
            }

            // A registered item without a handler counts as not playing.
            if (soundItemRef == null || soundItemRef.EventHandler == null)
            {
                return false;
            }

            // True for every state except STOPPED, so a STOPPING fade-out still counts as playing.
            return soundItemRef.EventHandler.IsPlaying();
        }

        public bool IsSoundPlaying(string eventId)
        {
            EventReference @event = RuntimeManager.PathToEventReference(eventId);
            return IsSoundPlaying(in @event);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Calls to these helpers, argument evaluation included, are removed at compile time unless
        /// DEBUG_AUDIO is defined.
        /// </summary>
        [Conditional("DEBUG_AUDIO")]
        protected void Log(string message)
        {
            Debug.Log(GetType().Name, message);
        }

        [Conditional("DEBUG_AUDIO")]
        protected void LogWarning(string message)
        {
            Debug.LogWarning(GetType().Name, message);
        }

        [Conditional("DEBUG_AUDIO")]
        protected void LogError(string message)
        {
            Debug.LogError(GetType().Name, message);
        }
        #endregion
    }

    /// <summary>
    /// Inspector description of one bank: its path, its lookup name, its own event list, and flags
    /// for preloading, for loading those events with the bank, and for surviving game mode stops.
    /// </summary>
    [Serializable]
    public class BankRefItem : IDeletable
    {
        [SerializeField, FMODUnity.BankRef]
        private string _bank = string.Empty;
        [SerializeField]
        private string _bankName = string.Empty;

        [SerializeField]
        private List<EventRefItem> _events;
        [SerializeField]
        private bool _shouldPreload;
        [SerializeField]
        private bool _shouldLoadEventsOnLoad;
        [SerializeField]
        private bool _shouldPersist;

        public string Bank => _bank;
        public string BankName => _bankName;
        public List<EventRefItem> Events => _events;
        public bool ShouldPreload => _shouldPreload;
        public bool ShouldLoadEventsOnLoad => _shouldLoadEventsOnLoad;
        public bool ShouldPersist => _shouldPersist;

        public BankRefItem(string bankName, string bankId, bool shouldPreload = false)
        {
            _bankName = bankName;
            _bank = bankId;
            _shouldPreload = shouldPreload;
            _events = new List<EventRefItem>();
        }

        /// <summary>
        /// Drops only the event list reference; the events themselves are released through the
        /// manager's own event list.
        /// </summary>
        public void Delete()
        {
            if (_events != null)
            {
                _events = null;
            }
        }
    }

    /// <summary>
    /// Inspector description of one event plus the handler that plays it; the GUID used as the key
    /// comes from _eventName, while instances are created from the _event path.
    /// </summary>
    [Serializable]
    public class EventRefItem : IDeletable
    {
        [SerializeField, FMODUnity.EventRef(MigrateTo = nameof(_eventRef))]
        private string _event = string.Empty;
        [SerializeField, FMODUnity.BankRef]
        private string _bank = string.Empty;
        [SerializeField]
        private string _eventName = string.Empty;


        [SerializeField]
        private EventReference _eventRef;


        [SerializeField]
        private bool _shouldPreload;


        [SerializeField]
        private FMODEventHandler _eventHandler;

        public string Event => _event;
        public string EventName => _eventName;
        /// <summary>
        /// Resolved through RuntimeManager on every access, not cached.
        /// </summary>
        public GUID EventGUID => RuntimeManager.PathToGUID(_eventName);
        public string Bank => _bank;
        public bool ShouldPreload => _shouldPreload;
        public FMODEventHandler EventHandler => _eventHandler;

        public EventRefItem(string eventName, string eventId, bool shouldPreload = false, FMODEventHandler eventHandler = null)
        {
            _eventName = eventName;
            _event = eventId;
            _shouldPreload = shouldPreload;
            SetEventHandler(eventHandler);
        }

        public void SetEventHandler(FMODEventHandler soundEventHandler)
        {
            _eventHandler = soundEventHandler;
        }

        /// <summary>
        /// Stops and releases the handler's instance, then forgets the handler, so EventHandler is
        /// null afterwards.
        /// </summary>
        public void Delete()
        {
            if (_eventHandler != null)
            {
                _eventHandler.Delete();
                _eventHandler = null;
            }
        }
    }

    /// <summary>
    /// Owns one EventInstance and its EventDescription; the Try methods report an invalid handle or
    /// an FMOD error result as false.
    /// </summary>
    public sealed class FMODEventHandler : IDeletable
    {
        EventInstance _eventInstance;
        EventDescription _eventDescription;

        Transform _transform;
        Rigidbody _rigidbody;
        /// <summary>
        /// Optional velocity source; when set, the 3D attributes include it and attachment uses it
        /// instead of the Rigidbody.
        /// </summary>
        Vector3Recorder _dopplerVelocity;


        /// <summary>
        /// Stops immediately, detaches and releases the instance, then clears both handles so
        /// IsValid turns false and TryCreateInstance can build a new one.
        /// </summary>
        public void Delete()
        {
            TryStop(STOP_MODE.IMMEDIATE);
            if (_eventInstance.isValid())
            {
                RuntimeManager.DetachInstanceFromGameObject(_eventInstance);
                _eventInstance.release();
                _eventInstance.clearHandle();
            }
            if (_eventDescription.isValid())
            {
                _eventDescription.clearHandle();
            }
            _transform = null;
            _rigidbody = null;
            _dopplerVelocity = null;
        }

        /// <summary>
        /// Creates an instance only when none is valid, returning false if one already exists or
        /// CreateInstance throws; the reverb arguments set the level of one reverb slot, slot 0 at
        /// 1.0 by default.
        /// </summary>
        public bool TryCreateInstance(in EventReference eventRef, Transform transform, Rigidbody rigidbody = null, Vector3Recorder velocity = null, int reverbIndex = 0, float reverbIntensity = 1.0f)
        {
            if (IsValid() == false)
            {
                try
                {
                    _eventInstance = RuntimeManager.CreateInstance(eventRef);
                    _eventInstance.setReverbLevel(reverbIndex, reverbIntensity);
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    // The finally block runs on both paths, so these fields are assigned and the
                    // description is read even after the catch has returned false.
                    _transform = transform;
                    _rigidbody = rigidbody;
                    _dopplerVelocity = velocity;

                    if (_transform != null)
                    {
                        // With a velocity source, the 3D attributes are set at once so the
                        // instance has position and velocity before its first update.
                        if (_dopplerVelocity != null)
                        {
                            _eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(_transform, _dopplerVelocity));
                            RuntimeManager.AttachInstanceToGameObject(_eventInstance, _transform, _dopplerVelocity);
                        }
                        else
                        {
                            RuntimeManager.AttachInstanceToGameObject(_eventInstance, _transform, _rigidbody);
                        }
                    }
                    // The description is the second handle IsValid requires, alongside the
                    // instance.
                    _eventInstance.getDescription(out _eventDescription);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same as the overload above, but takes an event path and sets no reverb level.
        /// </summary>
        public bool TryCreateInstance(string eventPath, Transform transform, Rigidbody rigidbody = null, Vector3Recorder velocity = null)
        {
            if (IsValid() == false)
            {
                try
                {
                    _eventInstance = RuntimeManager.CreateInstance(eventPath);
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    _transform = transform;
                    _rigidbody = rigidbody;
                    _dopplerVelocity = velocity;

                    if (_transform != null)
                    {
                        if (_dopplerVelocity != null)
                        {
                            _eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(_transform, _dopplerVelocity));
                            RuntimeManager.AttachInstanceToGameObject(_eventInstance, _transform, _dopplerVelocity);
                        }
                        else
                        {
                            RuntimeManager.AttachInstanceToGameObject(_eventInstance, _transform, _rigidbody);
                        }
                    }
                    _eventInstance.getDescription(out _eventDescription);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes the attachment before starting so the instance follows the current transform;
        /// FMOD's start result decides the return value.
        /// </summary>
        public bool TryStart()
        {
            if (IsValid())
            {
                if (_transform != null)
                {
                    if (_dopplerVelocity != null)
                    {
                        _eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(_transform, _dopplerVelocity));
                        RuntimeManager.AttachInstanceToGameObject(_eventInstance, _transform, _dopplerVelocity);
                    }
                    else
                    {
                        RuntimeManager.AttachInstanceToGameObject(_eventInstance, _transform, _rigidbody);
                    }
                }
                if (_eventInstance.start() == RESULT.OK)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public bool TryStartIfNotAlreadyStarted()
        {
            // An unreadable state, including one from an invalid handler, means no start.
            if (TryGetPlaybackState(out PLAYBACK_STATE playbackState))
            {
                switch (playbackState)
                {
                    case PLAYBACK_STATE.STOPPED:
                    case PLAYBACK_STATE.STOPPING:
                    // SUSTAINING is included, so an event held at a sustain point is started
                    // again.
                    case PLAYBACK_STATE.SUSTAINING:
                        return TryStart();
                }
            }
            return false;
        }

        public bool TryStop(STOP_MODE stopMode)
        {
            if (IsValid())
            {
                if (_eventInstance.stop(stopMode) == RESULT.OK)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public bool TryStopIfNotAlreadyStopped(STOP_MODE stopMode = STOP_MODE.ALLOWFADEOUT)
        {
            if (TryGetPlaybackState(out PLAYBACK_STATE playbackState))
            {
                // STOPPING is left out, so a fade already under way is not interrupted.
                if (playbackState == PLAYBACK_STATE.PLAYING ||
                    playbackState == PLAYBACK_STATE.SUSTAINING ||
                    playbackState == PLAYBACK_STATE.STARTING)
                {
                    return TryStop(stopMode);
                }
            }
            return false;
        }

        /// <summary>
        /// Compiled out unless FMOD_EVENT_HANDLER_LOG is defined.
        /// </summary>
        [Conditional("FMOD_EVENT_HANDLER_LOG")]
        static void LogError(string message)
        {
            IDrasarioLogger.LogError<CoreTags.Audio>(typeof(FMODEventHandler).Name, message);
        }

        /// <summary>
        /// Both handles must be valid.
        /// </summary>
        public bool IsValid()
        {
            return _eventInstance.isValid() && _eventDescription.isValid();
        }

        public bool IsPlaying()
        {
            return IsValid() && TryGetPlaybackState(out var state) && (state != PLAYBACK_STATE.STOPPED);
        }

        public bool TryGetParameterDescription(string parameterName, out PARAMETER_DESCRIPTION parameterDescription)
        {
            if (IsValid())
            {
                if (_eventDescription.getParameterDescriptionByName(parameterName, out parameterDescription) == RESULT.OK)
                {
                    return true;
                }
                return false;
            }
            // A default description fills the out parameter when no handle is valid.
            parameterDescription = new PARAMETER_DESCRIPTION();
            return false;
        }

        public bool TryGetPlaybackState(out PLAYBACK_STATE playbackState)
        {
            if (IsValid())
            {
                if (_eventInstance.getPlaybackState(out playbackState) == RESULT.OK)
                {
                    return true;
                }
                return false;
            }
            // With no valid instance, the out value is PLAYING while the method returns false, so
            // callers must check the return first, as IsPlaying does; a deleted handler then gives
            // false, not playing.
            playbackState = PLAYBACK_STATE.PLAYING;
            return false;
        }

        public bool TryGetPausedState(out bool paused)
        {
            if (IsValid())
            {
                if (_eventInstance.getPaused(out paused) == RESULT.OK)
                {
                    return true;
                }
                return false;
            }
            paused = false;
            return false;
        }

        public bool TrySetPausedState(bool paused)
        {
            if (IsValid())
            {
                if (_eventInstance.setPaused(paused) == RESULT.OK)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public bool TrySetParameterValue(PARAMETER_ID parameterId, float parameterValue)
        {
            if (IsValid())
            {
                if (_eventInstance.setParameterByID(parameterId, parameterValue) == RESULT.OK)
                {
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
