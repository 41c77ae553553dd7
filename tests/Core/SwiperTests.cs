using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// A swipe counts when the pointer travels far and fast enough between press and release.
    /// </summary>
    [Collection("Engine")]
    public class SwiperTests
    {
        [Fact]
        public void LongQuickMoveIsASwipeShortOneIsNot()
        {
            Engine.Reset();
            var swiper = new Swiper();
            bool? success = null;
            Vector2 delta = Vector2.zero;
            swiper.SetSwipeCallback((start, d, duration, ok) => { delta = d; success = ok; });

            swiper.PotentialSwipeStarted(new Vector2(100, 100));
            Engine.RunFrames(6);
            swiper.PotentialSwipeEnded(new Vector2(400, 100));
            Assert.True(success);
            Assert.Equal(new Vector2(300, 0), delta);

            success = null;
            swiper.PotentialSwipeStarted(new Vector2(100, 100));
            Engine.RunFrames(6);
            swiper.PotentialSwipeEnded(new Vector2(105, 100));
            Assert.False(success);

            // A release with no press still reports, but never as a swipe.
            success = null;
            swiper.PotentialSwipeEnded(new Vector2(900, 100));
            Assert.False(success);
        }
    }
}
