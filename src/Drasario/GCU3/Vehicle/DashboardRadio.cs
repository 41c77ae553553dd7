using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Radio;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Shows the radio as a dashboard component: the station , its logo, and the current song.
    /// <summary>
#if DRASARIO_ASSET_USAGE
    [Common.AssetUsage(Common.AssetEnvironment.Game, typeof(DashboardRadio))]
#endif
    public sealed class DashboardRadio : UnityEngine.MonoBehaviour, IDashboardComponent
    {
        [SerializeField]
        [Tooltip("Filled with the game mode's stations, in order")]
        private TMP_Text[] _presetTexts = new TMP_Text[0];

        [SerializeField]
        [Tooltip("One per preset, active on the station being played")]
        private GameObject[] _presetHighlights = new GameObject[0];

        [SerializeField]
        [Tooltip("Active while a station plays")]
        private GameObject[] _playingObjects = new GameObject[0];

        [SerializeField]
        [Tooltip("Active while the radio is off (silent radio, or no radio in this game mode)")]
        private GameObject[] _offObjects = new GameObject[0];

        [SerializeField]
        [Tooltip("Station names as branded on the logos")]
        private DashboardRadioNames _names = null;

        [SerializeField]
        private TMP_Text _stationText = null;

        [SerializeField]
        private Image _logoImage = null;

        [SerializeField]
        private TMP_Text _songText = null;

        [SerializeField]
        private TMP_Text _artistText = null;

        private RadioGameModeModule _radio;
        private AddressableLoader<Sprite> _logoLoader;
        private List<RadioDescription> _presets;

        private RadioDescription _shownRadio;
        private SongDescription _shownSong;
        private bool _shownIsOn;

        public bool HasUpdate => false;

        public void Initialize(DashboardDirector director)
        {
            var gameMode = Drasario.Core.Game.GameModeManager.HasInstance ? GameModeManager.Instance.CurrentGameMode : null;

            if (gameMode != null && gameMode.TryGetFirstModuleOfType(out _radio))
            {
                _radio.RadioChanged += OnRadioChanged;
                _radio.SongStarted += OnSongStarted;
            }

            FillPresets();
            _shownRadio = null;
            _shownSong = null;
            Show(force: true);
        }

        public void OnUpdate(float deltaTime) { }

        public void Dispose()
        {
            if (_radio != null)
            {
                _radio.RadioChanged -= OnRadioChanged;
                _radio.SongStarted -= OnSongStarted;
                _radio = null;
            }

            if (_logoLoader != null)
            {
                _logoLoader.AssetLoaded -= OnLogoLoaded;
                _logoLoader.Dispose();
                _logoLoader = null;
            }

            if (_presets != null)
            {
                _presets.Clear();
                _presets = null;
            }

            _shownRadio = null;
            _shownSong = null;
        }

        private void OnRadioChanged(RadioDescription radio, SongDescription song)
        {
            if (_presets.Count == 0)
            {
                FillPresets();
            }

            Show(force: false);
        }

        private void OnSongStarted(SongDescription song, RadioDescription radio) => Show(force: false);

        private void FillPresets()
        {
            _presets = new List<RadioDescription>(_presetTexts.Length);
            var radios = _radio?.Radios;

            if (radios != null)
            {
                for (int i = 0; i < radios.Count && _presets.Count < _presetTexts.Length; i++)
                {
                    if (radios[i].Songs.Count > 0)
                    {
                        _presets.Add(radios[i]);
                    }
                }
            }

            for (int i = 0; i < _presetTexts.Length; i++)
            {
                if (_presetTexts[i] != null)
                {
                    _presetTexts[i].text = i < _presets.Count ? RetrieveStationName(_presets[i]) : string.Empty;
                }
            }
        }

        private void Show(bool force)
        {
            var radio = _radio != null ? _radio.CurrentRadio : null;
            var song = _radio != null ? _radio.CurrentSong : null;
            bool isOn = song != null;

            if (force || isOn != _shownIsOn)
            {
                _shownIsOn = isOn;
                SetActive(_playingObjects, isOn);
                SetActive(_offObjects, !isOn);
            }

            if (force || radio != _shownRadio)
            {
                _shownRadio = radio;
                ShowStation(radio);
            }

            if (force || song != _shownSong)
            {
                _shownSong = song;
                ShowSong(song);
            }
        }

        private void ShowStation(RadioDescription radio)
        {
            if (_stationText != null)
            {
                _stationText.text = RetrieveStationName(radio);
            }

            for (int i = 0; i < _presetHighlights.Length; i++)
            {
                if (_presetHighlights[i] != null)
                {
                    bool highlight = radio != null && i < _presets.Count && _presets[i] == radio;

                    if (_presetHighlights[i].activeSelf != highlight)
                    {
                        _presetHighlights[i].SetActive(highlight);
                    }
                }
            }

            if (_logoImage == null)
            {
                return;
            }

            string logoAddress = radio != null ? radio.LogoAddressableRef.RuntimeKey as string : null;
            _logoImage.enabled = false;

            if (string.IsNullOrEmpty(logoAddress))
            {
                return;
            }

            if (_logoLoader == null)
            {
                _logoLoader = new AddressableLoader<Sprite>(logoAddress);
                _logoLoader.AssetLoaded += OnLogoLoaded;
            }
            else
            {
                _logoLoader.ChangeAssetAddress(logoAddress);
            }

            var cached = _logoLoader.GetLoadedAsset();

            if (cached != null)
            {
                OnLogoLoaded(cached);
            }
            else
            {
                _logoLoader.TryLoadAsset();
            }
        }

        private void OnLogoLoaded(Sprite logo)
        {
            if (_logoImage != null)
            {
                _logoImage.sprite = logo;
                _logoImage.enabled = logo != null;
            }
        }

        private void ShowSong(SongDescription song)
        {
            if (_songText == null && _artistText == null)
            {
                return;
            }

            // A song the game mode did not catalog keeps the file name.
            string songName = string.Empty;
            string artistName = string.Empty;

            if (song != null)
            {
                songName = song.LocalizedSongName;
                artistName = song.LocalizedArtistName;

                if (string.IsNullOrEmpty(songName))
                {
                    string fileName = (song.Name ?? string.Empty).Replace('_', ' ');
                    int separator = fileName.LastIndexOf(" - ", System.StringComparison.Ordinal);
                    songName = separator >= 0 ? fileName.Substring(0, separator) : fileName;
                    artistName = separator >= 0 ? fileName.Substring(separator + 3) : string.Empty;
                }
            }

            if (_songText != null)
            {
                _songText.text = songName;
            }

            if (_artistText != null)
            {
                _artistText.text = artistName;
            }
        }

        private string RetrieveStationName(RadioDescription radio)
        {
            if (radio == null)
            {
                return string.Empty;
            }

            return _names != null ? _names.RetrieveName(radio) : radio.LocalizedName;
        }

        private static void SetActive(GameObject[] objects, bool isActive)
        {
            for (int i = 0; i < objects.Length; i++)
            {
                if (objects[i] != null && objects[i].activeSelf != isActive)
                {
                    objects[i].SetActive(isActive);
                }
            }
        }
    }
}
