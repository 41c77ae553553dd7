using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Outside
{
    /// <summary>
    /// The parabolic camera travel on a scene object: its pose and timing along a travel.
    /// </summary>
    [Collection("Engine")]
    public class CameraTravelParabolicTests
    {
        [Fact]
        public void RemainingDurationOfALongTravelIsItsWholeTimeLeft()
        {
            Engine.Reset();
            var travel = new GameObject("Travel").AddComponent<CameraTravelParabolic>();

            travel.Travel(new Vector3(0f, 0f, 30f), Quaternion.identity, 3f);

            Assert.True(travel.IsTravelling());
            Assert.Equal(3f, travel.GetRemainingTravelDuration(), 3);
        }
    }
}
