using Purchase;
using Xunit;

namespace Drasario.Tests.Outside
{
    /// <summary>
    /// The regional price tree: a price is looked up on the rule of the asked area, an unknown
    /// area or currency reads -1, and the tree is coherent only when every child area prices each
    /// currency its parent prices.
    /// </summary>
    public class PriceRuleTests
    {
        private static PriceRule WorldWithEurope(out PriceRule europe)
        {
            var world = new PriceRule { Area = PurchaseArea.World };
            world.SetPrice(Consumable.Dollar, 10f);
            world.SetPrice(Consumable.Gold, 3f);
            europe = new PriceRule { Area = PurchaseArea.Europe };
            europe.SetPrice(Consumable.Dollar, 12f);
            world.Rules.Add(europe);
            return world;
        }

        [Fact]
        public void PriceIsReadOnTheRuleOfTheAskedArea()
        {
            PriceRule world = WorldWithEurope(out _);

            Assert.Equal(10f, world.GetPrice(Consumable.Dollar, PurchaseArea.World));
            Assert.Equal(12f, world.GetPrice(Consumable.Dollar, PurchaseArea.Europe));
            Assert.Equal(-1f, world.GetPrice(Consumable.Gold, PurchaseArea.Europe));
            Assert.Equal(-1f, world.GetPrice(Consumable.Dollar, PurchaseArea.Asia));
        }

        [Fact]
        public void TreeIsCoherentOnlyWhenChildrenPriceEveryParentCurrency()
        {
            PriceRule world = WorldWithEurope(out PriceRule europe);
            Assert.False(world.CheckCoherency());

            europe.SetPrice(Consumable.Gold, 4f);
            Assert.True(world.CheckCoherency());
        }
    }
}
