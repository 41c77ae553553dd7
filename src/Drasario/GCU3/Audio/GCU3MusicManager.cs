/*
 * Plays one FMOD music event at a time, chosen from numbered layers. A SortedList maps each layer
 * byte to an event GUID and optional parameters, and the highest layer number decides what plays.
 * TryPlayMusic and TryStopMusic edit a layer entry through SetLayerMusic, then call
 * UpdateMusicInstance. That method replaces the single instance only when the top layer's event
 * differs from the one playing, or when a restart is requested. Update polls the instance each
 * frame: when it stops by itself, the top layer is dropped, MusicStopped fires and the next lower
 * layer's music starts. Bank loading is paired with instance creation, and bank unloading with
 * release.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

namespace Drasario.GCU3.Audio
{
    // PlayResultExtensions
    public static class PlayResultExtensions
    {
        /// <summary>
        /// SUCCESS and ALREADY_PLAYING both count as played. Failed is its negation, true for
        /// ERROR_FMOD and ERROR_NULLEVENT.
        /// </summary>
        public static bool Played(this GCU3MusicManager.PlayResult playResult) => playResult == GCU3MusicManager.PlayResult.SUCCESS || playResult == GCU3MusicManager.PlayResult.ALREADY_PLAYING;

        public static bool Failed(this GCU3MusicManager.PlayResult playResult) => !playResult.Played();
    }


    /// <summary>
    /// Specific version of <see cref="IGenericManager{TMananger}"/> handling music muti-layers
    /// </summary>
    [UseVisualElements]
    [HelpURL("https://docs.example/wiki/spaces/GCU3/pages/4050518030/GCU3MusicManager")]
    public sealed class GCU3MusicManager : IGenericManager<GCU3MusicManager>
    {
        /// <summary> <see cref="GUID"/> representing an "invalid" value </summary>
        public static readonly GUID INVALID_GUID = default;

        #region Fields

        /// <summary>
        /// TryHandleBankLoading is called for each event before its instance is created, and
        /// TryHandleBankUnloading for the same GUID when that instance is released.
        /// </summary>
        [SerializeField] private FMODBanksLoadingHandler _banksLoadingHandler = new FMODBanksLoadingHandler();

        /// <summary>
        /// Sorted ascending by layer, so the last entry is the top layer. Entries never hold
        /// INVALID_GUID, because SetLayerMusic removes a layer instead.
        /// </summary>
        private SortedList<byte, GCU3MusicManagerLayerData> _musicLayers = new SortedList<byte, GCU3MusicManagerLayerData>();

        // runtime
        private EventInstance? _musicInstance = null;
        /// <summary>
        /// GUID the current instance was created from. Release uses it to unload the matching bank.
        /// </summary>
        private GUID _musicInstanceGUID = INVALID_GUID;
        /// <summary>
        /// Playback state seen in the previous Update, used to detect the change to STOPPED.
        /// </summary>
        private PLAYBACK_STATE _musicInstanceState = PLAYBACK_STATE.STOPPED;

        #endregion

        public delegate void MusicStoppedDelegate(byte layer, EventInstance eventInstance);

        /// <summary>
        /// Removing before adding means a handler subscribed twice is still called once.
        /// </summary>
        public event MusicStoppedDelegate MusicStopped { add { _musicStoppedEvent -= value; _musicStoppedEvent += value; } remove { _musicStoppedEvent -= value; } }

        private MusicStoppedDelegate _musicStoppedEvent;

        public byte TopLayer
        {
            get
            {
                int count = _musicLayers.Count;
                if (count == 0)
                {
                    // byte.MaxValue is the result when no layers exist.
                    return byte.MaxValue;
                }
                else
                {
                    // Keys are ascending, so the last key is the highest layer. For layers 2 and
                    // 7, this returns 7.
                    return _musicLayers.Keys[count - 1];
                }
            }
        }

        #region Behaviour

        protected override void OnDestroy()
        {
            TryReleaseMusicInstance(STOP_MODE.IMMEDIATE);
            _musicStoppedEvent = null;

            base.OnDestroy();
        }


        private void Update()
        {
            // check is music is still playing
            PLAYBACK_STATE state = PLAYBACK_STATE.STOPPED;
            // With no instance, or when the query fails, the state stays STOPPED.
            if (_musicInstance.HasValue)
            {
                if (_musicInstance.Value.getPlaybackState(out var res) == RESULT.OK)
                {
                    state = res;
                }
            }

            // Only a change from a non-stopped state to STOPPED triggers this, so the stop
            // handling runs once per instance, not every frame.
            if (state == PLAYBACK_STATE.STOPPED && _musicInstanceState != PLAYBACK_STATE.STOPPED && _musicInstance.HasValue)
            {
                byte stoppedTopLayer = this.TopLayer;
                // Dropping the finished top layer makes UpdateMusicInstance start the music of the
                // next lower layer, or simply release the instance if no layers remain.
                SetLayerMusic(TopLayer, INVALID_GUID);
                // The finished instance is passed before it is released below.
                _musicStoppedEvent?.Invoke(stoppedTopLayer, _musicInstance.Value);
                UpdateMusicInstance(false, STOP_MODE.ALLOWFADEOUT);
            }
            _musicInstanceState = state;
        }

        // ---------------------------------------------- Music

        public GUID GetCurrentEventGUID()
        {
            // Any failed FMOD query yields INVALID_GUID rather than an error.
            if (!_musicInstance.HasValue)
            {
                return INVALID_GUID;
            }
            if (_musicInstance.Value.getDescription(out var description) != RESULT.OK)
            {
                return INVALID_GUID;
            }
            if (description.getID(out var guid) != RESULT.OK)
            {
                return INVALID_GUID;
            }

            return guid;
        }

        public GUID GetLayerMusicGUID(byte layer)
        {
            if (!_musicLayers.TryGetValue(layer, out var layerData))
            {
                return INVALID_GUID;
            }
            return layerData.EventGUID;
        }

        /// <summary>
        /// Stop the current music event being played
        /// </summary>
        /// <param name="forceImmediateStop"> stop immediately instead of fading out </param>
        public bool TryStopMusic(byte layer, bool forceImmediateStop = false)
        {
            if (!_musicInstance.HasValue)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Audio>($"{nameof(GCU3MusicManager)}.{nameof(TryStopMusic)}({nameof(layer)}: {layer}, {nameof(forceImmediateStop)}: {forceImmediateStop}) is being called but there is no music currently playing.");
                return false;
            }

            IDrasarioLogger.LogDebug<GCU3Tags.Audio>($"{nameof(GCU3MusicManager)}.{nameof(TryStopMusic)}({nameof(layer)}: {layer}, {nameof(forceImmediateStop)}: {forceImmediateStop}).");

            // The layer entry is removed even if it is not the top layer. In that case the playing
            // music does not change, but true is still returned.
            SetLayerMusic(layer, INVALID_GUID);

            var stopMode = forceImmediateStop ? STOP_MODE.IMMEDIATE : STOP_MODE.ALLOWFADEOUT;
            UpdateMusicInstance(false, stopMode);

            return true;
        }

        /// <summary>
        /// Stop the music being played, on the top layer
        /// </summary>
        /// <param name="updateImmediate"> stop immediately instead of fading out </param>
        public bool TryStopMusic(bool updateImmediate)
        {
            return TryStopMusic(TopLayer, updateImmediate);
        }

        /// <param name="restartIfCurrent"> false when the eventGUID param is the current music being played on the top layer, the method returns ALREADY_PLAYING with no operation ; true when the eventGUID is the same one being played, and cause the music being restarted from the beginning </param>
        /// <returns> SUCCESS when the requested music has been started, or the reason why it was not </returns>
        public PlayResult TryPlayMusic(byte layer, in EventReference eventReference, bool forceImmediateStop = false, bool restartIfCurrent = false, float startPercentage = 0f)
        {
            IDrasarioLogger.LogDebug<GCU3Tags.Audio>($"{nameof(GCU3MusicManager)}.{nameof(TryPlayMusic)}({nameof(layer)}: {layer}, {nameof(eventReference)}: {eventReference}, {nameof(forceImmediateStop)}: {forceImmediateStop}, {nameof(restartIfCurrent)}: {restartIfCurrent}).");

            if (eventReference.IsNull)
            {
                return PlayResult.ERROR_NULLEVENT;
            }

            if (!restartIfCurrent)
            {
                // do nothing if the current playing music is the same as requested
                var topLayerEventGUID = GetCurrentEventGUID();
                // This check only short-circuits when the requested event already plays and the
                // layer is the top. Otherwise the entry is stored, and UpdateMusicInstance
                // decides. Example: layer 5 plays X and TryPlayMusic(2, Y) stores Y but returns
                // ALREADY_PLAYING, and Y starts once layer 5 is stopped.
                if (eventReference.Guid == topLayerEventGUID && layer == TopLayer /*force player change if needed*/)
                {
                    return PlayResult.ALREADY_PLAYING;
                }
            }

            // Storing a new entry resets that layer's parameters to null, so callers reapply them
            // through SetMusicParameters.
            SetLayerMusic(layer, eventReference.Guid);

            var stopMode = forceImmediateStop ? STOP_MODE.IMMEDIATE : STOP_MODE.ALLOWFADEOUT;
            return UpdateMusicInstance(restartIfCurrent, stopMode, startPercentage);
        }

        public void SetMusicParameters(byte layer, FMODParametersApplier parametersApplier)
        {
            // Layers without music cannot hold parameters, so the call is ignored.
            if (!_musicLayers.TryGetValue(layer, out var layerData))
            {
                return;
            }

            _musicLayers[layer] = new GCU3MusicManagerLayerData(layerData.EventGUID, parametersApplier);

            // Parameters of a lower layer are only stored. UpdateMusicInstance applies them when
            // that layer becomes the top.
            if (layer == TopLayer && parametersApplier != null && _musicInstance.HasValue)
            {
                parametersApplier.SetParameters(_musicInstance.Value);
            }
        }

        public bool RetainMusicBank(in EventReference eventReference)
        {
            return !eventReference.IsNull && _banksLoadingHandler.TryHandleBankLoading(eventReference.Guid);
        }

        public bool ReleaseMusicBank(in EventReference eventReference)
        {
            return !eventReference.IsNull && _banksLoadingHandler.TryHandleBankUnloading(eventReference.Guid);
        }

        private bool SetLayerMusic(byte layer, GUID eventReferenceGUID)
        {
            // INVALID_GUID means removal. The return value then reports whether the layer existed.
            if (eventReferenceGUID == INVALID_GUID)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Audio>($"{nameof(GCU3MusicManager)}.{nameof(SetLayerMusic)}({nameof(layer)}: {layer}, {nameof(eventReferenceGUID)}: {eventReferenceGUID} : layer removed).");
                return _musicLayers.Remove(layer);
            }
            else
            {
                _musicLayers[layer] = new GCU3MusicManagerLayerData(eventReferenceGUID, null);
                IDrasarioLogger.LogDebug<GCU3Tags.Audio>($"{nameof(GCU3MusicManager)}.{nameof(SetLayerMusic)}({nameof(layer)}: {layer}, {nameof(eventReferenceGUID)}: {eventReferenceGUID} : layer updated).");
                return true;
            }
        }

        private PlayResult UpdateMusicInstance(bool restartIfCurrent, STOP_MODE stopMode, float startPercentage = 0f)
        {
            int count = _musicLayers.Count;
            // Captured before the instance is released. The same count indexes the top entry again
            // further down.
            GUID topLayerEventGUID = count > 0 ? _musicLayers.Values[count - 1].EventGUID : INVALID_GUID;

            // do nothing if the current playing music is the same as requested
            GUID currentEventGUID = GetCurrentEventGUID();
            if (!restartIfCurrent)
            {
                // When the top layer's event is already the one playing, nothing restarts. With no
                // layers and no instance, both GUIDs are invalid, so the result is also
                // ALREADY_PLAYING.
                if (topLayerEventGUID == currentEventGUID)
                {
                    return PlayResult.ALREADY_PLAYING;
                }
            }

            // The old instance must be released first, because StartMusicInstance throws while one
            // exists.
            TryReleaseMusicInstance(stopMode);

            if (topLayerEventGUID != INVALID_GUID)
            {
                _banksLoadingHandler.TryHandleBankLoading(topLayerEventGUID);

                RESULT result = StartMusicInstance(topLayerEventGUID);
                if (result != RESULT.OK)
                {
                    return PlayResult.ERROR_FMOD;
                }

                // set starting timeline position if needed
                if (startPercentage > 0f)
                {
                    // The fraction is applied to the event length, in milliseconds. For example,
                    // 0.25 of a 200000 ms event gives position 50000.
                    if (_musicInstance.Value.getDescription(out var res1) == RESULT.OK && res1.getLength(out int length) == RESULT.OK)
                    {
                        int lengthPos = Mathf.RoundToInt(startPercentage * length);
                        result &= _musicInstance.Value.setTimelinePosition(lengthPos);
                    }
                }

                // set top layer parameters
                var topLayerdata = _musicLayers.Values[count - 1];
                var parameters = topLayerdata.ParametersApplier;
                if (parameters != null)
                {
                    parameters.SetParameters(_musicInstance.Value);
                }

                if (result != RESULT.OK)
                {
                    return PlayResult.ERROR_FMOD;
                }
                return PlayResult.SUCCESS;
            }

            // No layers remain: the old instance has been released, and nothing new plays.
            return PlayResult.ERROR_NULLEVENT;
        }

        private RESULT StartMusicInstance(GUID eventGUID)
        {
            if (_musicInstance != null)
            {
                // The precondition is enforced: an existing instance would be overwritten without
                // being stopped or released.
                throw new System.InvalidProgramException("This method is only meant to be called when _musicInstance has been wiped (by calling TryReleaseMusicInstance for instance)");
            }

            try
            {
                _musicInstance = FMODUnity.RuntimeManager.CreateInstance(eventGUID);
                var res = _musicInstance.Value.start();
                // The GUID is recorded even if start fails, so release still unloads the bank that
                // was loaded for it.
                _musicInstanceGUID = eventGUID;
                return res;
            }
            catch (EventNotFoundException e)
            {
                IDrasarioLogger.LogError<GCU3Tags.Audio>(
                    context: this.GetType().Name,
                    $"Exception during CreateInstance for event {eventGUID}: {e.Message}"
                );
                // Creation failures are mapped to FMOD result codes, so UpdateMusicInstance
                // reports them as ERROR_FMOD instead of throwing.
                return RESULT.ERR_EVENT_NOTFOUND;
            }
            catch (System.Exception e)
            {
                IDrasarioLogger.LogError<GCU3Tags.Audio>(
                    context: this.GetType().Name,
                    $"Exception during CreateInstance for event {eventGUID}: {e.Message}"
                );
                return RESULT.ERR_INTERNAL;
            }
        }

        private bool TryReleaseMusicInstance(STOP_MODE stopMode)
        {
            if (_musicInstance.HasValue)
            {
                // Unloads the bank for the GUID recorded at start, pairing with the load done in
                // UpdateMusicInstance.
                _banksLoadingHandler.TryHandleBankUnloading(_musicInstanceGUID);
                _musicInstance.Value.stop(stopMode);
                _musicInstance.Value.release();
                _musicInstanceGUID = INVALID_GUID;
                _musicInstance = null;
                return true;
            }
            return false;
        }
        #endregion

        #region Public Types

        public enum PlayResult
        {
            SUCCESS = 0,
            ALREADY_PLAYING,
            ERROR_FMOD,
            ERROR_NULLEVENT,
        }

        #endregion
    }
}
