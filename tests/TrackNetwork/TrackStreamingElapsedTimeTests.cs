using Drasario.TrackNetwork;
using Xunit;

namespace Drasario.Tests.TrackNetwork
{
    public class TrackStreamingElapsedTimeTests
    {
        [Fact]
        public void SynchronousDeformNeverYieldsButAnExhaustedBudgetYieldsOnce()
        {
            // The editor/model path deforms with a synchronous budget: no frame is given back.
            var synchronous = new TrackStreamingElapsedTime(0f, true);
            Assert.False(synchronous.CheckYield().MoveNext());

            // Streaming with a spent budget gives one frame back, then goes on.
            var streaming = new TrackStreamingElapsedTime(0f, false);
            var check = streaming.CheckYield();
            Assert.True(check.MoveNext());
            Assert.False(check.MoveNext());
        }
    }
}
