/*
 * Checks that linking two fresh blocks to one landscape area leaves a single entry in the
 * manager's block map. The manager's OnCreate and OnDestroy are called around the test.
 */
using Drasario.RoadGraph;
using Drasario.TrackNetwork;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.TrackNetwork
{
    public class LandscapeAreaManagerTests
    {
        [Fact]
        public void LinkingAnotherBlockWithTheSameIndexSharesItsEntry()
        {
            var manager = new LandscapeAreaManager();
            ((IComponent)manager).OnCreate();
            var area = new GameObject("Area").AddComponent<LandscapeArea>();
            try
            {
                manager.LinkBlock(area, new Block());
                manager.LinkBlock(area, new Block());

                // Both blocks map to the same key, so the second link reuses the first entry
                // instead of adding one.
                Assert.Single(manager.BlocksToLandscapeAreas);
            }
            finally
            {
                ((IComponent)manager).OnDestroy();
            }
        }
    }
}
