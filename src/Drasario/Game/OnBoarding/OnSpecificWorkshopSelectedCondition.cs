/*
 * Reports whether the Performance Shop currently has a building of the configured category
 * selected. It follows the game mode manager to the active Performance Shop mode, then to its
 * sequencer's current sequence, and only a BuildingSelectedSequence carries a selection to test.
 * That selection is then type-tested against the building class mapped to the category.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Tools;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
    /// <summary>
    /// Condition for a Workshop of a specific category being selected in the Performance Shop
    /// </summary>
    [MenuPath("Performance Shop/Sequence Conditions/[PerformanceShop] Specific Workshop Selected")]
    public class OnSpecificWorkshopSelectedCondition : ICondition
    {
        /// <summary>
        /// Chosen in data; categories not listed in the switch below evaluate to false.
        /// </summary>
        [DtdSerializeField]
        private BuildingCategory _buildingCategory;
        
        public override bool Evaluate()
        {
            // Each guard returns false when a link in the chain is missing or of another type, so
            // the condition is simply unmet outside the Performance Shop's building selection.
            if (!GameModeManager.HasInstance)
            {
                return false;
            }

            if (GameModeManager.Instance.CurrentGameMode == null)
            {
                return false;
            }
            
            var perfShopGameMode = GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode;
            if (perfShopGameMode == null)
            {
                return false;
            }
            
            var sequenceDock = perfShopGameMode.Sequencer.CurrentSequence as BuildingSelectedSequence;
            if (sequenceDock == null)
            {
                return false;
            }

            // The 'as' tests also match subclasses, so a selected type deriving from PartWorkshop
            // satisfies PartShop, and a null selection fails every case.
            switch (_buildingCategory)
            {
                case BuildingCategory.CarPark:
                    return sequenceDock.Selected as BuildingCarDock != null;
                case BuildingCategory.Furniture:
                    return sequenceDock.Selected as BuildingFurniture != null;
                case BuildingCategory.PaintShop:
                    return sequenceDock.Selected as PaintWorkshop != null;
                case BuildingCategory.PartShop:
                    return sequenceDock.Selected as PartWorkshop != null;
                case BuildingCategory.RaceSelection:
                    return sequenceDock.Selected as BuildingRaceSelection != null;
                case BuildingCategory.CarDealer:
                    return sequenceDock.Selected as CarDealerBuilding != null;
                case BuildingCategory.Extension:
                    return sequenceDock.Selected as BuildingExtension != null;
                case BuildingCategory.Crafting:
                    return sequenceDock.Selected as BuildingCrafting != null;
                case BuildingCategory.Repair:
                    return sequenceDock.Selected as BuildingRepair != null;
                default:
                    return false;
            }
        }
    }
}
