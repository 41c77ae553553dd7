using System.Collections.Generic;
using System.Reflection;
using Xunit;
using Vector3 = UnityEngine.Vector3;

namespace Drasario.Tests.RacingLine
{
    public class RacingLineProgressTests
    {
        // The items are set as the loaded asset sets the serialized list.
        static Drasario.RacingLine.RacingLine CreateStraightLine(int itemCount, float step)
        {
            var items = new List<Drasario.RacingLine.RacingLineItem>();
            for (int i = 0; i < itemCount; i++)
            {
                items.Add(new Drasario.RacingLine.RacingLineItem(i, new Vector3(-5f, 0f, i * step), 1f, new Vector3(5f, 0f, i * step), 1f));
            }
            var racingLine = new Drasario.RacingLine.RacingLine();
            typeof(Drasario.RacingLine.RacingLine).GetField("_pureItems", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(racingLine, items);
            return racingLine;
        }

        // The racing line's build: items are chained by index and each carries the distance
        // travelled from the first item, which the race progress reads.
        [Fact]
        public void InitializedLineCarriesTheCumulativeDistanceOfEachItem()
        {
            var racingLine = CreateStraightLine(5, 10f);

            racingLine.Initialize(false);

            Assert.Equal(5, racingLine.ItemCount);
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(i * 10f, racingLine.Items[i].Distance, 3);
            }
            Assert.True(racingLine.TryGetClosestItem(new Vector3(1f, 0f, 21f), out var closest));
            Assert.Equal(2, closest.Index);
        }
    }
}
