/*
 * Fills one workshop overview card. It shows the building's rank as a one-based level and colors
 * the level texts up to that rank. It also shows the assigned and maximum engineer counts and
 * colors one engineer text per assigned engineer. Display is the single entry point. The assigned
 * count comes from the EngineersAssignementGamemodeModule found through IBuilding.Shop. The
 * maximum is the length of the ranked blueprint's passive list.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI.PerformanceShop
{
    /// <summary>
    /// MonoBehaviour Component displaying all workshop informations in a <see cref="WorkshopsOverviewMenu"/>
    /// </summary>
    [UseVisualElements]
    public sealed class WorkshopOverviewDisplayer : UIBehaviour
    {
        /// <summary>
        /// Both colors are applied through SetColor to the level and engineer texts; the first
        /// marks reached levels and filled engineer slots.
        /// </summary>
        [Header("Details")]
        [Tooltip("Active details' texts will be displayed in that color")]
        [SerializeField] private Color _textActiveColor = Color.white;

        [Tooltip("Active details' texts will be displayed in that color")]
        [SerializeField] private Color _textInactiveColor = Color.grey;

        [Header("Header")]
        [Tooltip("The text displayer of the building current level")]
        [SerializeField] private TextDisplayer _upgradeLvlTextDisplayer;

        /// <summary>
        /// Index i is lit when i &lt;= rank, so list order must match level order.
        /// </summary>
        [Tooltip("The texts corresponding to the workshop's levels. The current one will be displayed in Text Active Color, the others will be in Text Inactive Color. Needs to be in order")]
        [SerializeField] private List<TextDisplayer> _workshopLevelTexts = new List<TextDisplayer>();

        [Tooltip("The text displayer for the amount of engineers assigned to this building")]
        [SerializeField] private TextDisplayer _engineerCurrentAssignationTextDisplayer;

        [Tooltip("The text displayer for the maximum capacity of engineers assignation for this building")]
        [SerializeField] private TextDisplayer _engineerMaximumAssignationTextDisplayer;

        /// <summary>
        /// Index i is lit when i &lt; assigned count, so list order must match slot order.
        /// </summary>
        [Tooltip("The texts corresponding to the workshop's assigned engineers. The ones <= currently assigned count will be displayed in Text Active Color, the others will be in Text Inactive Color. Needs to be in order")]
        [SerializeField] private List<TextDisplayer> _engineersAssignedTexts = new List<TextDisplayer>();

        public void Display(IBuilding selectedBuilding)
        {
            UpdateBuildingRank(selectedBuilding.BuildingSaveData.Rank);

            GetEngineersCount(selectedBuilding, out int currentAssignedCount, out int maxEngineersAssignationCount);
            UpdateAssignedEngineers(currentAssignedCount, maxEngineersAssignationCount);
        }

        private void UpdateBuildingRank(int rank)
        {
            if(_upgradeLvlTextDisplayer != null)
            {
                // The saved rank is zero-based, so rank 0 shows "1".
                _upgradeLvlTextDisplayer.Initialize((rank + 1).ToString());
            }

            // Color Assigned texts
            for(int i = 0; i < _workshopLevelTexts.Count; i++)
            {
                // Inclusive comparison: rank 2 lights indices 0, 1 and 2, and at rank 0 the first
                // text is still lit. Texts past the rank stay inactive.
                _workshopLevelTexts[i].SetColor((i <= rank) ? _textActiveColor : _textInactiveColor);
            }
        }

        private void GetEngineersCount(IBuilding selectedBuilding, out int currentAssigned, out int maxAssigned)
        {
            // Out values start at zero, so any missing module or data below shows as 0 instead of
            // failing.
            currentAssigned = 0;
            maxAssigned = 0;

            // Without the engineer assignment module both counts stay 0 and the card shows 0 of 0.
            if (!IBuilding.Shop.TryGetFirstModuleOfType(out EngineersAssignementGamemodeModule engineersAssignementGamemodeModule))
            {
                return;
            }

            // Get currently assigned count
            if(engineersAssignementGamemodeModule.TryGetEngineersAssignedOnGivenBuilding(selectedBuilding.BuildingUId, out IReadOnlyList<UniqueId> assignedEngineersOnThisBuilding))
            {
                currentAssigned = assignedEngineersOnThisBuilding.Count;
            }

            // Get total capacity count
            // First, fetch passive extension data by retreiving a BuildingBlueprintRanked
            if (selectedBuilding.ProfileBlueprint is BuildingBlueprintRanked buildingBlueprintRanked && buildingBlueprintRanked.PassivesExtension != null)
            {
                // The maximum is the number of passives in the extension. A blueprint that is not
                // a BuildingBlueprintRanked, or has no extension, leaves it at 0.
                maxAssigned = buildingBlueprintRanked.PassivesExtension.PassiveDataList.Count;
            }
        }

        private void UpdateAssignedEngineers(int currentlyAssigned, int maxAssigned)
        {
            if(_engineerCurrentAssignationTextDisplayer != null)
            {
                _engineerCurrentAssignationTextDisplayer.Initialize(currentlyAssigned.ToString());
            }

            if(_engineerMaximumAssignationTextDisplayer != null)
            {
                _engineerMaximumAssignationTextDisplayer.Initialize(maxAssigned.ToString());
            }

            // Color Assigned texts
            for (int i = 0; i < _engineersAssignedTexts.Count; i++)
            {
                // Exclusive comparison, unlike the rank coloring: 2 assigned lights indices 0 and
                // 1, and 0 assigned lights none.
                _engineersAssignedTexts[i].SetColor((i < currentlyAssigned) ? _textActiveColor : _textInactiveColor);
            }
        }
    }
}
