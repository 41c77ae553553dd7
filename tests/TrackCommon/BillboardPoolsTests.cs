using System.Collections.Generic;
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

        [Fact]
        public void ATaskAddedWhileTheGroupRunsIsStillRun()
        {
            // The first task's finalize adds a second one while the group is running.
            var group = new TaskGroup<List<int>>();
            List<int> second = null;
            group.Add(d => d.Add(1), d => second = group.Add(e => e.Add(2)));

            Assert.True(group.WaitIsDone(5000f));
            Assert.Contains(2, second);
        }
    }
}
