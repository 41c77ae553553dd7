/*
 * Checks that a building sets up its default close-up menu, and that a ranked blueprint's
 * constructability leaves Deployable once the shop's only building goes from Disassembled to Idle.
 * Each test resets the engine first.
 */
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3Game
{
    [Collection("Engine")]
    public class BuildingTests
    {
        /// <summary>
        /// Gives the test a public way to call SetupDefaultCloseUpMenu.
        /// </summary>
        class PlainBuilding : IBuilding
        {
            public void SetupDefaultMenu() => SetupDefaultCloseUpMenu();
        }

        [Fact]
        public void TheDefaultCloseUpMenuIsCreatedOnTheBuilding()
        {
            Engine.Reset();
            var building = new GameObject("Building").AddComponent<PlainBuilding>();

            building.SetupDefaultMenu();

            Assert.NotNull(building.GetComponent<BaseUIHandler>());
        }

        [Fact]
        public void ConstructabilityIsNoLongerDeployableOnceTheLastDeployableIsPlaced()
        {
            Engine.Reset();
            var blueprint = new BuildingBlueprintRanked();
            blueprint.Ranks.Add(new BuildingBlueprintRank());
            var shop = new GCU3PerformanceShopSaveData(null);
            // A Disassembled building at rank 0 is what makes the first assertion see Deployable.
            var building = new GCU3BuildingSaveData { BlueprintUID = blueprint.UniqueId, Phase = BuildingPhase.Disassembled, Rank = 0 };
            shop.Buildings.Add(building);
            var datas = new BuildingConstructabilityDatas(blueprint, shop);
            Assert.Equal(BuildingConstructability.Deployable, datas.Constructability);

            // The new phase is checked only after Refresh reads the shop again; with the building
            // Idle, no deployable rank is left.
            building.Phase = BuildingPhase.Idle;
            datas.Refresh(shop);

            Assert.Equal(BuildingConstructability.Default, datas.Constructability);
            Assert.Null(datas.NextDeployableRank);
        }
    }
}
