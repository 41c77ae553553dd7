/*
 * Checks that setting up a building's default close-up menu adds a UI handler to the building's
 * own GameObject.
 */
using Drasario.Core.UI;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3Game
{
    [Collection("Engine")]
    public class BuildingTests
    {
        /// <summary>
        /// Exposes the inherited SetupDefaultCloseUpMenu to the test through a public method.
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
    }
}
