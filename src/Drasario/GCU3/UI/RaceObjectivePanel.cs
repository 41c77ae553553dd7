/*
 * Shows the objective text for a selected race. It first looks up the race's event description in
 * the story catalog and uses the objective identifier from the event's first
 * RaceObjectiveEventExtraInfo. If that is missing, it falls back to the objective configured for
 * the race's game mode in GCU3RaceModeUISettings. The objective container is shown only when one
 * of these sources set an identifier on the localized text; it is hidden when the input is null or
 * neither source succeeds.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class RaceObjectivePanel : MonoBehaviour
    {
        [Header("GameObjects Fields")]
        [SerializeField] private GameObject _objectiveContainer;

        [SerializeField] private LocalizedTextMeshPro _raceObjectiveLocalizedTextMeshPro;
        
        public void Display(RaceSelectionDataElement raceSelectionDataElement)
        {
            // With no race selected, there is no objective to show, so the container is hidden.
            if (raceSelectionDataElement == null)
            {
                _objectiveContainer?.SetActive(false);
                return;
            }
            
            var storyCatalog = DatabaseManager.Instance.GetCatalog<StoryCatalog>();

            var isObjectiveTextInitializationSuccessful = false;
            
            // The three checks short-circuit. The game-mode fallback runs whenever any of them
            // fails, including when the event was found but has no usable extra info.
            if (storyCatalog.Data.TryGetEventDescription(raceSelectionDataElement.EventUniqueId, out EventDescription eventDescription)
                && eventDescription.TryGetFirstExtraInfo(out RaceObjectiveEventExtraInfo raceObjectiveEventExtraInfo)
                && TrySetObjectiveFromExtraInfo(raceObjectiveEventExtraInfo))
            {
                isObjectiveTextInitializationSuccessful = true;
            }
            else if (TrySetDefaultRaceModeObjective(eventDescription))
            {
                isObjectiveTextInitializationSuccessful = true;
            }
            
            _objectiveContainer?.SetActive(isObjectiveTextInitializationSuccessful);
        }
        
        private bool TrySetObjectiveFromExtraInfo(in RaceObjectiveEventExtraInfo eventDescription)
        {
            // Identifiers that are only whitespace are rejected here, while the game-mode fallback
            // rejects only null or empty ones.
            if (eventDescription.RaceObjectiveLocalizedString.Identifier.IsNullOrWhiteSpace())
            {
                return false;
            }
            
            string objectiveTextIdentifier = eventDescription.RaceObjectiveLocalizedString.Identifier;
            
            SetObjectiveTextIdentifier(objectiveTextIdentifier);
            return true;
        }

        private bool TrySetDefaultRaceModeObjective(in EventDescription eventDescription)
        {
            // Covers the case where the catalog lookup produced no event description.
            if(eventDescription == null)
            {
                return false;
            }
            
            GCU3RaceModeUISettings raceModeUISettings = DatabaseManager.Instance.GetScriptableObject<GCU3RaceModeUISettings>();
            
            // The fallback is keyed by the game mode of the event's race setup.
            var raceModeId = eventDescription.RaceContext.RaceModeSetup.GameMode;
            if(!raceModeUISettings.TryGetSettings(raceModeId, out GCU3RaceModeUISettingsElement raceModeUISettingsInformation))
            {
                return false;
            }
            
            var objectiveTextIdentifier = raceModeUISettingsInformation.ObjectiveLocalizedText.Identifier;
            
            if (string.IsNullOrEmpty(objectiveTextIdentifier))
            {
                return false;
            }
            
            SetObjectiveTextIdentifier(objectiveTextIdentifier);
            
            return true;
        }

        private void SetObjectiveTextIdentifier(in string objectiveTextIdentifier)
        {
            _raceObjectiveLocalizedTextMeshPro.SetUniqueId(objectiveTextIdentifier);
        }
    }
}
