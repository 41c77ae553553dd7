using Drasario.DOTS;
using Unity.Entities;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.DOTS
{
    /// <summary>
    /// The DOTS manager on a scene object sets up the main world's time singletons when it wakes:
    /// the fixed step, its catch-up frame budget and the time scale the simulation reads.
    /// </summary>
    [Collection("Engine")]
    public class CommonDOTSManagerTests
    {
        [Fact]
        public void AwakeManagerPublishesTheFixedStepAndTimeScale()
        {
            Engine.Reset();
            World world = DefaultWorldInitialization.Initialize("DOTS manager test");
            try
            {
                var manager = new GameObject("DOTS").AddComponent<CommonDOTSManager>();

                Assert.True(manager.InitializedManager);
                Assert.Equal(1f / 60f, manager.FixedDeltaTime, 6);
                Assert.True(DOTSSingletonHelper.TryGetSingleton(out FixedDeltaTimeComponentData fixedDeltaTime));
                Assert.Equal(1f / 60f, fixedDeltaTime.DeltaTime, 6);
                // 0.06 s of catch-up at 60 steps a second allows 4 steps per frame.
                Assert.Equal(4, manager.GetMaxNbFramesByDeltaTime());

                manager.SetTimeScale(2f);
                Assert.Equal(0.12f, manager.MaximumCatchupDeltaTime, 5);
            }
            finally
            {
                world.Dispose();
                World.DefaultGameObjectInjectionWorld = null;
            }
        }

        [Fact]
        public void TimeScaleChangeRecomputesTheCatchUpFrameBudget()
        {
            Engine.Reset();
            World world = DefaultWorldInitialization.Initialize("DOTS manager time scale test");
            try
            {
                var manager = new GameObject("DOTS").AddComponent<CommonDOTSManager>();

                // 0.12 s of catch-up at twice the speed, 60 steps a second, allows 8 steps per frame.
                manager.SetTimeScale(2f);
                Assert.Equal(8, manager.GetMaxNbFramesByDeltaTime());
            }
            finally
            {
                world.Dispose();
                World.DefaultGameObjectInjectionWorld = null;
            }
        }
    }
}
