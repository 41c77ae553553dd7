/*
 * Measures the lap length of the racing line found in the scene and shows it as text in the
 * inspector. ComputeRacingLineLength locates a RacingLineDOTSComponent and gets its data container
 * from the RacingLineDataContainersManager singleton. It wraps that container in a RacingLine and
 * stores the computed length as a formatted string, or an error text when no component exists.
 */
using Drasario.Common;
using Drasario.RacingLine.DOTS;
using UnityEngine;
using Unity.Mathematics;
using Unity.Collections;

namespace Drasario.GCU3.RacingLine
{
    using RacingLine = Drasario.RacingLine;
    [UseVisualElements()]
    public sealed class GCU3RacingLineLengthDisplayer : MonoBehaviour
    {
        /// <summary>
        /// Read-only inspector text; keeps its initial value until ComputeRacingLineLength runs,
        /// then holds the last result or error.
        /// </summary>
        [SerializeField][ReadOnly]
        string _raceLapLengthTextValue = "Not initialized.";

        RacingLine.DOTS.RacingLine _racingLine;
        RacingLineDataContainer _racingLineDataContainer;

        public void ComputeRacingLineLength()
        {
            // With several components in the scene, only the one returned here is measured.
            var racingLineComponent = FindFirstObjectByType<RacingLineDOTSComponent>();
            if(racingLineComponent == null)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>(GetType().Name, string.Format("Could not find a {0}.", typeof(RacingLineDOTSComponent)));
                _raceLapLengthTextValue = "No RacingLineComponent found in the scene.";
                return;
            }

            _racingLineDataContainer = _racingLineDataContainer = TrueSingleton<RacingLineDataContainersManager>.Instance.GetOrCreateRacingLineContainerFromSerializedRacingLine(racingLineComponent.RacingLine);
            _racingLine = new RacingLine.DOTS.RacingLine(_racingLineDataContainer);

            float raceLapLength = RacingLineHelpers.ComputeRacingLineLapLength(_racingLine, removeDistanceOutOfCheckpointsRange: true, forceComputeBetweenCheckpoints: false);
            
            _raceLapLengthTextValue = string.Format("Lap length : {0} meters", raceLapLength);
        }
    }
}
