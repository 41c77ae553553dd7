/*
 * Checks that a full CircularList drops its oldest item on Add, and that Remove on a duplicated
 * value takes out the newest copy.
 */
using Drasario.Common;
using Xunit;

namespace Drasario.Tests.Common
{
    public class CircularListTests
    {
        [Fact]
        public void FullListDropsOldestAndRemoveTakesNewestDuplicate()
        {
            var list = new CircularList<int>(3);
            // With capacity 3, the fourth Add pushes out the 1, leaving 2, 3, 2.
            list.Add(1); list.Add(2); list.Add(3); list.Add(2);
            Assert.Equal(new[] { 2, 3, 2 }, new[] { list[0], list[1], list[2] });

            // The later 2 (index 2) is removed, so the earlier one stays first.
            Assert.True(list.Remove(2));
            Assert.Equal(2, list.Count);
            Assert.Equal(new[] { 2, 3 }, new[] { list[0], list[1] });
        }
    }
}
