/*
 * Pops up the radio notification when the game mode's radio module reports a station change,
 * showing that station's logo with the starting song and artist. Initialize subscribes to
 * RadioChanged and loads each radio's logo through addressable loaders, one at a time. Sprites are
 * kept by radio, and the loaders are kept so OnDestroy can dispose them. OnRadioSwitched shows the
 * notification and starts a countdown, which Update uses to hide it.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.AddressablesHelpers;
using Drasario.Game.Actor;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Radio;
using Drasario.Racing.Race;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.UI.Radio
{
    public sealed class RadioNotifierUI : MonoBehaviour, IRacerViewComponent
    {
        [SerializeField] private RadioNotificationUI _notification;
        [SerializeField] private Sprite _defaultRadioLogo;
        /// <summary>
        /// Seconds the notification stays up after each switch; a new switch restarts the full
        /// duration.
        /// </summary>
        [SerializeField] private float _notificationDurationInS = 1.06f;

        private RadioGameModeModule _radioGameModeModule;

        private Dictionary<RadioDescription, Sprite> _radioLogos;
        private List<AddressableLoader<Sprite>> _loaders;

        private float _timer;

        /// <summary>
        /// Unsubscribes from the radio module and disposes every kept loader along with its loaded
        /// logo.
        /// </summary>
        private void OnDestroy()
        {
            if (_radioGameModeModule != null)
            {
                _radioGameModeModule.RadioChanged -= OnRadioSwitched;
                _radioGameModeModule = null;
            }

            if (_radioLogos != null)
            {
                _radioLogos.Clear();
                _radioLogos = null;
            }

            if (_loaders != null)
            {
                foreach (var loader in _loaders)
                {
                    loader.Dispose();
                }
                _loaders.Clear();
                _loaders = null;
            }
        }
        
        private void Awake()
        {
            // Hidden at start so it only appears after a radio switch.
            if (_notification != null)
            {
                _notification.Hide();
            }
        }

        /// <summary>
        /// Returns early without subscribing when the radio module or its radio list is absent.
        /// Radios without a logo key are logged and skipped, so they later show the default logo.
        /// </summary>
        public async void Initialize(RacerView racerView)
        {
            if (!BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _radioGameModeModule))
            {
                return;
            }
            
            var radios = _radioGameModeModule.Radios;
            if (radios == null)
            {
                return;
            }
            
            _radioGameModeModule.RadioChanged += OnRadioSwitched;

            _radioLogos = new Dictionary<RadioDescription, Sprite>(radios.Count);
            _loaders = new List<AddressableLoader<Sprite>>(radios.Count);

            foreach (var radio in radios)
            {
                string key = radio.LogoAddressableRef.RuntimeKey as string;
                
                if (string.IsNullOrEmpty(key))
                {
                    IDrasarioLogger.LogError<GCU3Tags.UI>($"There is no logo on this radio ! [{radio.LocalizedName}]");

                    continue;
                }
                
                var loader = new AddressableLoader<Sprite>(key);
                loader.TryLoadAsset();

                // Each logo is awaited before the next one starts loading.
                await loader.LoadingHandle.Task;

                // Unity's overloaded equality reports a destroyed component as null; a loader
                // finished after destruction is disposed here because it was never added to the
                // list OnDestroy clears.
                if (this == null)
                {
                    loader.Dispose();
                    
                    return;
                }
                
                // TryAdd keeps the first sprite if the same radio appears twice.
                _radioLogos.TryAdd(radio, loader.GetLoadedAsset());
                _loaders.Add(loader);
            }
        }

        private void Update()
        {
            // Example: with 1.06 s and 0.02 s frames, the timer reaches zero after about 53
            // frames, is clamped to zero and the notification is hidden; zero means idle.
            if (_timer > 0.0f)
            {
                _timer -= Time.deltaTime;
                if (_timer <= 0.0f)
                {
                    _timer = 0.0f;
                    
                    _notification.Hide();
                }
            }
        }

        private void OnRadioSwitched(RadioDescription newRadioDescription, SongDescription startingSong)
        {
            // Radios whose logo was not loaded fall back to the default logo.
            if (!_radioLogos.TryGetValue(newRadioDescription, out Sprite logoToUse))
            {
                logoToUse = _defaultRadioLogo;
            }
            
            // A null song gives empty names, which RadioNotificationUI then hides.
            string songName = startingSong != null ? startingSong.LocalizedSongName : string.Empty;
            string artistName = startingSong != null ? startingSong.LocalizedArtistName : string.Empty;
            
            _notification.Show(logoToUse, songName, artistName);

            _timer = _notificationDurationInS;
        }
    }
}
