using System;
using System.Collections.Generic;
using Drasario.Game.Leaderboard;
using Xunit;

namespace Drasario.Tests.Game
{
    public class LeaderboardSerializerTests
    {
        [Fact]
        public void RoundTripKeepsOrderAndFilterKeepsOnlyListedFields()
        {
            var items = new List<Item>
            {
                new Item(7, new Dictionary<string, IComparable> { { "racerName", "B" }, { "racerTime", 12.5f } }),
                new Item(3, new Dictionary<string, IComparable> { { "racerName", "A" }, { "racerTime", 14f } }),
            };
            var serializer = new JsonDTOSerializer();

            var (result, dto) = serializer.Serialize(new Leaderboard("race", items));
            Assert.Equal(SerializationResult.Success, result);
            var (back, leaderboard) = serializer.Deserialize(dto);
            Assert.Equal(SerializationResult.Success, back);
            Assert.Equal("race", leaderboard.Id);
            Assert.Equal(new[] { 7, 3 }, new[] { leaderboard.GetItemAt(0).Id, leaderboard.GetItemAt(1).Id });
            Assert.Equal(14f, leaderboard.GetItemAt(1).GetField("racerTime"));

            serializer.SetFilterFieldIdArray(new[] { "racerTime", "missing" });
            var (_, filtered) = serializer.Serialize(leaderboard);
            Assert.Equal(new[] { "racerTime" }, filtered.items[0].fields.Keys);

            Assert.Equal(SerializationResult.Failed, serializer.Deserialize(null).Item1);
        }
    }
}
