/*
 * Fills the vehicle bio panel's region, decade and style-point tags and its optional trivia text,
 * either from a live VehicleActor or from a VehicleModel with its save data. Both Initialize
 * overloads follow the same steps. A missing nationality or an unparsable year is logged and
 * leaves that tag as it was. A missing visual score leaves the style tag untouched without
 * logging. ReleaseAssets releases the three tags, and UpdateVisualScore refreshes only the style
 * tag.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class VehicleBioPanel : MonoBehaviour
    {
        [SerializeField]
        private RegionTag _regionTag = default;
        [SerializeField]
        private DecadeTag _decadeTag = default;
        [SerializeField]
        private StylePointsTag _stylePointsTag = default;
        [SerializeField]
        private LocalizedTextMeshPro _triviaLocalizedText = default;

        /// <summary>
        /// Only the three tags are released; the trivia text is left as it is.
        /// </summary>
        public void ReleaseAssets()
        {
            _regionTag.ReleaseAssets();
            _decadeTag.ReleaseAssets();
            _stylePointsTag.ReleaseAssets();
        }

        public void Initialize(VehicleActor vehicleActor)
        {
            VehicleNationality nationality = vehicleActor.VehicleModel.VehicleDescription.Gameplay.Nationality;
            if (nationality != null)
            {
                _regionTag.Initialize(nationality);
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Vehicle {vehicleActor.VehicleModel.VehicleDescription.Gameplay.Name} has no nationality !", null);
            }


            string yearString = vehicleActor.VehicleModel.VehicleDescription.Gameplay.Year;
            // int.TryParse uses the current culture and accepts only a whole number: a year of
            // "1967" yields 1967 for the decade tag, while a value such as "1960s" fails and is
            // logged.
            if (int.TryParse(yearString, out int year))
            {
                _decadeTag.Initialize(year);
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Could not parse year for vehicle {vehicleActor.VehicleModel.VehicleDescription.Gameplay.Name} ({yearString})", null);
            }

            // The visual score is derived from the actor here and from the save data in the other
            // overload.
            if (VisualScoreHelper.TryGetVehicleVisualScore(vehicleActor, out int visualScore))
            {
                _stylePointsTag.Initialize(visualScore);
            }

            var triviaVehicleExtension = vehicleActor.VehicleModel.VehicleDescription.GetExtension<TriviaVehicleDescriptionExtension>();
            // Trivia is shown only when the description has the trivia extension and a non-blank
            // lore identifier; otherwise the text object is hidden.
            if (triviaVehicleExtension != null && !triviaVehicleExtension.LoreText.Identifier.IsNullOrWhiteSpace())
            {
                _triviaLocalizedText.gameObject.SetActive(true);
                _triviaLocalizedText.SetUniqueId(triviaVehicleExtension.LoreText.Identifier);
            }
            else
            {
                _triviaLocalizedText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Same sequence as the actor overload, but the visual score comes from vehicleSaveData,
        /// and the trivia extension is read from vehicleSaveData.VehicleModel rather than from the
        /// vehicleModel argument.
        /// </summary>
        public void Initialize(VehicleModel vehicleModel, VehicleSaveData vehicleSaveData)
        {
            VehicleNationality nationality = vehicleModel.VehicleDescription.Gameplay.Nationality;
            if (nationality != null)
            {
                _regionTag.Initialize(nationality);
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Vehicle {vehicleModel.VehicleDescription.Gameplay.Name} has no nationality !", null);
            }


            string yearString = vehicleModel.VehicleDescription.Gameplay.Year;
            if (int.TryParse(yearString, out int year))
            {
                _decadeTag.Initialize(year);
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Could not parse year for vehicle {vehicleModel.VehicleDescription.Gameplay.Name} ({yearString})", null);
            }

            if (VisualScoreHelper.TryGetVehicleVisualScore(vehicleSaveData, out int visualScore))
            {
                _stylePointsTag.Initialize(visualScore);
            }

            var triviaVehicleExtension = vehicleSaveData.VehicleModel.VehicleDescription.GetExtension<TriviaVehicleDescriptionExtension>();
            if (triviaVehicleExtension != null && !triviaVehicleExtension.LoreText.Identifier.IsNullOrWhiteSpace())
            {
                _triviaLocalizedText.gameObject.SetActive(true);
                _triviaLocalizedText.SetUniqueId(triviaVehicleExtension.LoreText.Identifier);
            }
            else
            {
                _triviaLocalizedText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Re-runs the style tag initialization with a new score and leaves the other tags as they
        /// are.
        /// </summary>
        public void UpdateVisualScore(int visualScore)
        {
            _stylePointsTag.Initialize(visualScore);
        }
    }
}
