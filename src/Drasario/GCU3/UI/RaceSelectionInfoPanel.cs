/*
 * Fills the information panel for a selected race: track name, layout image, game mode icon and
 * optional mode name, total distance in the player's unit system, vehicle restrictions and maximum
 * rewards. Initialize returns early and leaves the panel unchanged when the element, its race or
 * the track description is missing. The two images load asynchronously from addressable asset
 * GUIDs; each one is hidden first and shown only if its sprite loads. The race length is the track
 * length times the lap count, unless the element forces a single lap.
 */
namespace Drasario.GCU3.UI
{
    using System.Collections.Generic;
    using Core;
    using Core.Catalogs;
    using Core.FileSystem;
    using Core.Game;
    using Core.UI;
    using TMPro;
    using Catalogs;
    using GameModes.Modules;
    using GCU3.Game;
    using Game.Save;
    using Race;
    using Save;
    using Assets.GCU3.Runtime.Scripts.Game.Story;
    using UnityEngine;

    public sealed class RaceSelectionInfoPanel : MonoBehaviour
    {
        [SerializeField] private LocalizedTextMeshPro _trackNameLocalizedText;
        [SerializeField] private LocalizedTextMeshPro _raceModeLocalizedText;
        [SerializeField] private DynamicAddressableImage _trackPreviewDynamicImage;
        [SerializeField] private DynamicAddressableImage _trackLayoutDynamicImage;
        [SerializeField] private DynamicAddressableImage _gameModeDynamicImage;
        [SerializeField] private TextMeshProUGUI _trackLengthText;
        [SerializeField] private RaceRestrictionPanel _raceRestrictionPanel;
        [SerializeField] private RewardsListPanel _maxRewardsPanel;

        /// <summary>
        /// Copied from the selection element before the distance is computed, because
        /// ComputeTotalDistance reads it.
        /// </summary>
        private bool _forceOneLap;

        public void Initialize(in GameModes.Modules.RaceSelectionData.RaceSelectionDataElement raceSelectionDataElement, in bool showRaceModeName)
        {
            if (raceSelectionDataElement == null)
                return;

            _forceOneLap = raceSelectionDataElement.ForceOneLap;

            IGCU3Race race = raceSelectionDataElement.Race;
            if (race == null)
                return;

            UniqueId trackUniqueId = race.TrackUID;
            TrackDescription trackDescription = default;

            if (!IBuildableCatalog<TracksCatalog, TracksCatalogData, TrackDescription>.TryRetrieveDescription(in trackUniqueId, out trackDescription))
                return;

            _trackNameLocalizedText.SetUniqueId(trackDescription.LocalizedName.Identifier);

            ProjectSpecificGameMode gameMode = race.RaceModeSetup.GameMode;

            var raceGameModeDynamicImagesSettings = DatabaseManager.Instance.GetScriptableObject<RaceGameModeDynamicImagesSettings>();

            // Even after a failed lookup, the returned reference is passed on; ShowGameModeImage
            // keeps the icon hidden if the reference carries no asset GUID.
            if (!raceGameModeDynamicImagesSettings.TryGetGameModeImageReference(in gameMode, out AddressableReference gameModeImageReference))
                Common.IDrasarioLogger.LogError<GCU3Tags.UI>($"No RaceMode icon found in {nameof(RaceGameModeDynamicImagesSettings)} for RaceMode : {gameMode}");

            // Both image methods are async void, so Initialize carries on without waiting for the
            // sprites to load.
            ShowGameModeImage(gameModeImageReference);

            ShowTrackLayout(trackDescription);

            if (showRaceModeName)
                ShowGameModeName(race.RaceModeSetup);
            else
                HideGameModeName();

            // The total length over all laps is shown here.
            UpdateRaceLengthText(ComputeTotalDistance(trackDescription, race));

            _raceRestrictionPanel.Initialize(raceSelectionDataElement);
            
            UniqueId eventUniqueId = raceSelectionDataElement.EventUniqueId;
            InitializeRewards(in eventUniqueId);
        }

        public void PlayRaceRestrictionNegativeAnimation()
        {
            _raceRestrictionPanel.PlayNegativeAnimation();
        }

        private async void ShowGameModeImage(AddressableReference imageAddressableReference)
        {
            string gameModeIconAssetGuid = imageAddressableReference.AssetGUID;

            // Hidden before loading so the previous race's icon does not stay visible. A failed
            // load leaves it hidden.
            _gameModeDynamicImage.gameObject.SetActive(false);

            if (string.IsNullOrEmpty(gameModeIconAssetGuid))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.UI>("No GameMode Icon found");
                return;
            }

            bool loaded = await _gameModeDynamicImage.LoadSprite(gameModeIconAssetGuid);

            if (loaded)
                _gameModeDynamicImage.gameObject.SetActive(true);
        }

        private async void ShowTrackLayout(TrackDescription trackDescription)
        {
            string trackLayoutAssetGuid = trackDescription.TrackLayoutRef.AssetGUID;

            // Same hide-then-load order as the game mode icon. A missing layout GUID is logged
            // with the track name and id.
            _trackLayoutDynamicImage.gameObject.SetActive(false);

            if (string.IsNullOrEmpty(trackLayoutAssetGuid))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.UI>(
                    $"No {nameof(TrackDescription.TrackLayoutRef)} for this track ! TrackName : [{trackDescription.TrackName}] - ID [{trackDescription.UniqueId}]");
                return;
            }

            bool loaded = await _trackLayoutDynamicImage.LoadSprite(trackLayoutAssetGuid);

            if (loaded)
                _trackLayoutDynamicImage.gameObject.SetActive(true);
        }
        
        /// <summary>
        /// The rewards panel is shown only when the event has a reward entry and the computed
        /// maximum reward list is not empty.
        /// </summary>
        private void InitializeRewards(in UniqueId eventUniqueId)
        {
            if (!GCU3RewardHelper.TryGetRewardsFromEventUniqueId(eventUniqueId, out CatalogEventRewards eventRewards))
            {
                _maxRewardsPanel.gameObject.SetActive(false);
                return;
            }

            GCU3RewardHelper.ComputeMaxRewards(eventRewards, out List<IReward> maxRewardsList);

            if (maxRewardsList.Count <= 0)
            {
                _maxRewardsPanel.gameObject.SetActive(false);
                return;
            }

            _maxRewardsPanel.gameObject.SetActive(true);
            _maxRewardsPanel.Initialize(maxRewardsList);
        }

        private void ShowGameModeName(in IRaceModeSetup raceModeSetup)
        {
            ProjectSpecificGameMode gameMode = raceModeSetup.GameMode;
            
            if (GCU3RaceModeHelpers.TryGetRaceModeNameLocalizedKey(in gameMode, out string localizedKey))
            {
                _raceModeLocalizedText.gameObject.SetActive(true);
                _raceModeLocalizedText.SetUniqueId(localizedKey);
            }
            else
            {
                _raceModeLocalizedText.gameObject.SetActive(false);
            }
        }

        private void HideGameModeName()
        {
            _raceModeLocalizedText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Example: a 4.2 km track with 3 laps gives 12.6 km. One lap, zero laps, a null race or a
        /// forced single lap all give the plain track length.
        /// </summary>
        private Distance ComputeTotalDistance(TrackDescription trackDescription, IGCU3Race race)
        {
            int lapCount = race?.LapCount ?? 0;

            if (lapCount > 1 && !_forceOneLap)
                return trackDescription.TrackLength * lapCount;

            return trackDescription.TrackLength;
        }

        /// <summary>
        /// Kilometers is the starting value, so any unit system other than Imperial is shown in
        /// kilometers.
        /// </summary>
        private void UpdateRaceLengthText(Core.Distance totalDistance)
        {
            var accessibilitySettings = GCU3SaveStrategy.Instance.GetModule<GCU3OptionsSaveModule>().OptionsSaveData.AccessibilitySaveData;
            DistanceUnit unit = DistanceUnit.Kilometer;
            switch (accessibilitySettings.CurrentUnitSystem)
            {
                case GCU3UnitSystem.Metric:
                    unit = DistanceUnit.Kilometer;
                    break;
                case GCU3UnitSystem.Imperial:
                    unit = DistanceUnit.Mile;
                    break;
            }

            string trackLengthString = totalDistance.ToString(unit);
            _trackLengthText.text = trackLengthString;
        }
    }
}
