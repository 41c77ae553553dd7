/*
 * Overview menu with a fixed set of cards, each tied to one building blueprint id. Show resets the
 * scroll position when a ScrollRect is set. For each card it searches the given buildings for one
 * whose BuildingUId equals the card's id, fills the card with it, sets the card's active state,
 * and only then calls base.Show.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI.PerformanceShop
{
    /// <summary>
    /// Concrete implementation of an <see cref="IEdgeBarsMenu"/>.
    /// </summary>
    /// <remarks>Where GCU3-specific view item will be linked to the driver.</remarks>
    public sealed class WorkshopsOverviewMenu : IEdgeBarsMenu<WorkshopsOverviewMenuContext>
    {
        /// <summary>
        /// Serializable pairing of a blueprint id with the displayer card that shows the matching
        /// building.
        /// </summary>
        [Serializable]
        public struct DisplayerByBlueprint
        {
            [Tooltip("UniqueId if the building blueprint this overview will be displaying")]
            [SerializeField]
            [UniqueIdLinker(typeof(BuildingBlueprint))]
            private UniqueId _buildingBlueprint;
            public UniqueId BuildingBlueprint => _buildingBlueprint;

            [SerializeField]
            private WorkshopOverviewDisplayer _displayer;
            public WorkshopOverviewDisplayer Displayer => _displayer;
        }

        #region SERIALIZABLE_MEMBERS

        [Tooltip("All displayers. Each one will be either hidden or displayed with the correct workshop")]
        [SerializeField]
        private List<DisplayerByBlueprint> _workshopDisplayers = new List<DisplayerByBlueprint>();

        [Tooltip("If set, the position will be reset when the menu is shown")]
        [SerializeField] private ScrollRect _scrollRectToReset;
        #endregion

        #region METHODS


        #region Show/Initialize
        public void Show(IReadOnlyList<IBuilding> buildings)
        {
            if(_scrollRectToReset != null)
            {
                // In Unity's normalized coordinates, horizontal 0 is the left edge and vertical 1
                // is the top, so the view starts at the top-left.
                _scrollRectToReset.horizontalNormalizedPosition = 0;
                _scrollRectToReset.verticalNormalizedPosition = 1;
            }

            // Display displayers for buildings and hide unused displayers
            foreach (DisplayerByBlueprint displayerByWorkshop in _workshopDisplayers)
            {
                // Check if any building matches displayer
                bool resultsFromBuilding = false;
                // The first matching building wins; later buildings with the same id are ignored
                // for this card.
                foreach(IBuilding building in buildings)
                {
                    if(displayerByWorkshop.BuildingBlueprint == building.BuildingUId)
                    {
                        displayerByWorkshop.Displayer.Display(building);
                        resultsFromBuilding = true;
                        break;
                    }
                }

                // Show displayer if there is a matching building
                if(resultsFromBuilding != displayerByWorkshop.Displayer.gameObject.activeSelf)           
                {                 
                    displayerByWorkshop.Displayer.gameObject.SetActive(resultsFromBuilding);
                }
            }

            // Runs after every card is filled, so the menu opens with current data.
            base.Show();
        }
        #endregion
        #endregion
    }
}
