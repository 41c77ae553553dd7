/*
 * Fills the race intro panel with the game mode icon, track name and race objective when the
 * component starts. It reads the current game mode as a GCU3 race mode and takes an objective from
 * the story event tied to the post-race handler, if there is one. Otherwise it uses the mode's
 * default objective from GCU3RaceModeUISettings, and it looks up the track name in the tracks
 * catalog. If any of the three parts cannot be filled, the whole panel is deactivated rather than
 * shown partly empty.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Racing;
using Drasario.Racing.Catalogs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class RaceInfoUI : MonoBehaviour
    {
        [SerializeField] private Image _gameModeIcon;
        [SerializeField] private TextMeshProUGUI _trackNameText;
        [SerializeField] private TextMeshProUGUI _objectiveText;

        private void Start()
        {
            // These flags record which of the three parts were filled and are checked together at
            // the end.
            bool iconsSet = false;
            bool nameSet = false;
            bool objectiveSet = false;

            IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;
            IGCU3RaceMode gcu3RaceMode = gameMode as IGCU3RaceMode;
            GCU3RaceModeData gcu3RaceModeData = gcu3RaceMode.Data as GCU3RaceModeData;
            ProjectSpecificGameMode projectSpecificGameMode = gameMode.RuntimeData.ModeType;


            // Track
            IRace race = gcu3RaceMode.RaceModeData.Race;
            // Stays Invalid unless the post-race handler is a career or onboarding handler; the
            // story lookup below then runs with the Invalid id.
            UniqueId storyEventUniqueId = UniqueId.Invalid;
            string raceObjectiveString = null;

            if (gcu3RaceModeData.PostRaceHandler is CareerPostRaceHandler careerPostRaceHandler)
            {
                storyEventUniqueId = careerPostRaceHandler.EventUniqueId;
            }

            if (gcu3RaceModeData.PostRaceHandler is OnBoardingPostRaceHandler onBoardingPostRaceHandler)
            {
                storyEventUniqueId = onBoardingPostRaceHandler.EventUniqueId;
            }

            // The story text is used only when the event exists and carries a
            // RaceObjectiveEventExtraInfo.
            if (DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data.TryGetEventDescription(storyEventUniqueId, out EventDescription eventDescription)
                && eventDescription.TryGetFirstExtraInfo(out RaceObjectiveEventExtraInfo raceObjectiveEventExtraInfo))
            {
                raceObjectiveString = raceObjectiveEventExtraInfo.RaceObjectiveLocalizedString.Text;
            }

            // Game mode specific informations
            GCU3RaceModeUISettings gcu3RaceModeUISettings = DatabaseManager.Instance.GetScriptableObject<GCU3RaceModeUISettings>();

            // Icon and objective are set together here, so a missing settings asset or a mode with
            // no entry leaves both unset and hides the panel.
            if (gcu3RaceModeUISettings != null && gcu3RaceModeUISettings.TryGetSettings(projectSpecificGameMode, out GCU3RaceModeUISettingsElement settings))
            {
                _gameModeIcon.sprite = settings.RaceModeSprite;
                // A story objective takes priority; ?? falls back to the mode's default text only
                // when no story objective was found.
                _objectiveText.text = raceObjectiveString ?? settings.ObjectiveLocalizedText.Text;
                iconsSet = true;
                objectiveSet = true;
            }

            // Track info
            TrackDescription trackDescription = default;
            // The track comes from the race of the current race mode, not from the UI settings.
            UniqueId trackId = race.TrackUID;

            if (TracksCatalog.TryRetrieveDescription(in trackId, out trackDescription))
            {
                _trackNameText.text = trackDescription.LocalizedName.Text;
                nameSet = true;
            }

            // For example, if the track is found but the mode has no UI settings entry, the panel
            // is hidden.
            if (!iconsSet || !nameSet || !objectiveSet)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
