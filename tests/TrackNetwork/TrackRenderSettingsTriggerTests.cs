/*
 * Checks that a render-settings fade of zero length applies its target in a single update.
 */
using Drasario.TrackNetwork;
using Xunit;

namespace Drasario.Tests.TrackNetwork
{
    public class TrackRenderSettingsTriggerTests
    {
        [Fact]
        public void AFadeOfZeroLengthAppliesTheTarget()
        {
            var fade = new TrackRenderSettingsTrigger.Fade();
            float applied = -1f;
            // The callback stores the value it is given, so a zero-length fade must pass 1 on the
            // first update.
            fade.Start(0f, (t, fadeIn) => applied = t, true);
            fade.Update();
            Assert.Equal(1f, applied);
        }
    }
}
