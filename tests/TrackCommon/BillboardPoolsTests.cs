using Drasario.TrackCommon;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.TrackCommon
{
    public class BillboardPoolsTests
    {
        [Fact]
        public void IndexPoolsHandOutWholeTrianglesOtherPoolsTheirPlainAlignment()
        {
            var settings = ScriptableObject.CreateInstance<BillboardPoolsSettings>();

            // Alignment 50 is rounded up to 51 for index arrays.
            Assert.Equal(51, settings.SmallIntArray.CreatePool<int>().New(10).Length);
            Assert.Equal(102, settings.BigIntArray.CreatePool<int>().New(60).Length);
            Assert.Equal(50, settings.ColorsArray.CreatePool<Color>().New(10).Length);
        }
    }
}
