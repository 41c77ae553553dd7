using Drasario.Core.UI;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The terms (CGU) on a fresh save, after press start: the CGU module shows the common menus' CGU menu through
    /// the priority manager; the build ships no terms text for English, so the menu saves the terms as displayed
    /// and closes, and the account flow comes next.
    /// </summary>
    [Collection("Engine")]
    public class CGUTests
    {
        [Fact]
        public void TermsShowOnceOnAFreshSaveAndAreSavedAsDisplayed()
        {
            using var run = new TitleScreenRun();
            var displayed = GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>().DisplayedElementsSaveData;
            Assert.False(displayed.CGUDisplayed);
            Assert.DoesNotContain("CGUMenu", run.Contexts);

            run.Gamepad("start");
            Assert.True(run.RunUntil(() => run.Contexts.Contains("CGUMenu") && run.Focused<CGUMenu>() == null && displayed.CGUDisplayed));
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu>() != null));
            Assert.Empty(run.Exceptions);
        }
    }
}
