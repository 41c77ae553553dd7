/*
 * Drives the map preview during race selection and wraps each country change in a fade through a
 * CanvasGroupFader. Initialize must run first to fetch the preview instance from the current game
 * mode's MapPreviewModule; until then Display does nothing and Show only logs an error. Display
 * and ActivateCountry share one CancellationTokenSource. Each country change cancels the pending
 * one and starts a fade-in of half the duration. When that fade finishes, the change is applied
 * only if its token was not cancelled, and then the overlay fades out. When the displayed track is
 * in the country the preview already shows, the track is applied at once with no fade.
 */
namespace Drasario.GCU3.UI
{
    using Core;
    using GameModes.Modules;
    using System.Threading;
    using System.Threading.Tasks;
    using Core.Game;
    using Core.UI.Tools;
    using Catalogs;
    using UnityEngine;
    using UnityEngine.Serialization;

    public sealed class MapPreviewHandler : MonoBehaviour
    {
        [SerializeField] private float _countryChangeCrossFadeDuration;
        [SerializeField] private CanvasGroupFader _fader;
        
        private MapPreview _mapPreview;
        /// <summary>
        /// Country most recently requested. It can differ from the country the preview shows while
        /// a fade is still running.
        /// </summary>
        private UniqueId _targetMapCountry = UniqueId.Invalid;
        private GameModes.Modules.RaceSelectionData.RaceSelectionDataElement _displayedRaceElement;
        /// <summary>
        /// Token source for the fade in flight. It is replaced on each country change and disposed
        /// when the component is disabled.
        /// </summary>
        private CancellationTokenSource _mapCountryCTS;
        
#region Monobehaviour

        public void Initialize()
        {
            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out MapPreviewModule mapPreviewModule))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.UI>("No MapPreviewModule. Can't set preview.");
                return;
            }
            
            _mapPreview = mapPreviewModule.PrefabInstance;
        }
        
        public void Show()
        {
            if (_mapPreview == null)
                Common.IDrasarioLogger.LogError<GCU3Tags.Camera>(GetType().Name, $"No Map Preview asset in MapPreview Handler");
            
            _mapPreview?.Show();
        }

        public void Display(GameModes.Modules.RaceSelectionData.RaceSelectionDataElement raceSelectionDataElement)
        {
            if (raceSelectionDataElement == null || _mapPreview == null)
                return;

            var trackUniqueId = raceSelectionDataElement.Race.TrackUID;
            if (GCU3TrackHelper.TryGetTrackCountryUniqueId(in trackUniqueId, out UniqueId countryUniqueId))
                _mapPreview.FindMapCountry(countryUniqueId);
            
            _displayedRaceElement = raceSelectionDataElement;
            
            // A new country starts a cross-fade, and SetCurrentTrackAsync applies the track
            // midway, once the fade-in has completed.
            if (_targetMapCountry != countryUniqueId)
            {
                _mapCountryCTS?.Cancel();
                
                _mapCountryCTS = new CancellationTokenSource();
                _targetMapCountry = countryUniqueId;
                SetCurrentTrackAsync(_mapCountryCTS.Token);
                return;
            }

            // Same target country: if the preview already shows it, any pending fade is cancelled
            // and the track is applied directly. If the preview is still switching, nothing
            // happens here. The running fade then applies _displayedRaceElement, which was just
            // updated above.
            if (_mapPreview.CurrentCountryUniqueId == _targetMapCountry)
            {
                CancelFadeInAndLoadOperation();
                ApplySelectedTrack();
            }
        }
        
        public void ActivateCountry(UniqueId countryUniqueId)
        {
            if (_targetMapCountry == countryUniqueId)
                return;
            
            _targetMapCountry = countryUniqueId;
            
            _mapCountryCTS?.Cancel();
            
            _mapCountryCTS = new CancellationTokenSource();
            
            ActivateCountryAsync(countryUniqueId, _mapCountryCTS.Token);
        }
        
        private void ApplySelectedTrack()
        {
            if (_displayedRaceElement == null)
                return;
            
            // The track is flagged as the player's selected race only for a main event whose
            // button is not disabled.
            bool isCurrentRacePlayerSelectedRace = _displayedRaceElement.IsMainEvent && !_displayedRaceElement.IsDisabledButton;
            UniqueId trackUniqueId = _displayedRaceElement.Race.TrackUID;
            _mapPreview.SetCurrentTrack(in trackUniqueId, in isCurrentRacePlayerSelectedRace);
        }

        public void OnEnable()
        {
            _mapPreview?.Show();
        }

        private void OnDisable()
        {
            _mapPreview?.Hide();
            // Clearing the element makes a still-running SetCurrentTrackAsync skip applying a
            // track after its fade-in.
            _displayedRaceElement = null;
            _mapCountryCTS?.Dispose();
            _mapCountryCTS = null;
        }
        
        private void OnDestroy()
        {
            _mapPreview = null;
        }
        
#endregion

        private async Task SetCurrentTrackAsync(CancellationToken token)
        {
            // Half the cross-fade duration goes to each direction; for example, a total of 0.6
            // gives 0.3 in and 0.3 out.
            float halfFade = _countryChangeCrossFadeDuration * 0.5f;
            await _fader.FadeIn(halfFade);
            
            // Checked after the fade-in, so a newer request that cancelled this one is left to
            // apply its own change.
            if (token.IsCancellationRequested || _displayedRaceElement == null)
                return;
            
            ApplySelectedTrack();
            
            await _fader.FadeOut(halfFade);
        }

        private async Task ActivateCountryAsync(UniqueId countryId, CancellationToken token)
        {
            float halfFade = _countryChangeCrossFadeDuration * 0.5f;
            await _fader.FadeIn(halfFade);
            
            if (token.IsCancellationRequested)
                return;
            
            _mapPreview.ActivateCountry(in countryId);
            
            await _fader.FadeOut(halfFade);
        }

        /// <summary>
        /// Cancels the pending country fade so it will not apply its change, drops the token
        /// source, then fades the overlay out.
        /// </summary>
        private async void CancelFadeInAndLoadOperation()
        {
            if (_mapCountryCTS == null)
                return;
            
            _mapCountryCTS.Cancel();
            _mapCountryCTS = null;

            float halfFade = _countryChangeCrossFadeDuration * 0.5f;
            await _fader.FadeOut(halfFade);
        }
    }
}
