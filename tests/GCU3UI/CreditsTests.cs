using Drasario.GCU3.Game.Credits;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Drasario.Tests.GCU3UI.TitleScreenMenusTests;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The credits (player/input/credits.txt): the title menu's credits entry shows them with the text that their
    /// settings write; they scroll down by themselves and close once at the bottom; shown again, back closes them.
    /// </summary>
    [Collection("Engine")]
    public class CreditsTests
    {
        [Fact]
        public void CreditsScrollToTheBottomAndCloseAndBackClosesThem()
        {
            using var run = new TitleScreenRun();
            Press("enter");
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return Focused()?.Handler is Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu; }, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Press(key);
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return Focused() is TitleScreenMenuContext; }, 600));
            Engine.RunFrames(6); // the title menu ignores presses for its first frames
            foreach (string key in new[] { "downArrow", "downArrow", "downArrow", "enter" }) Press(key);
            Assert.True(Engine.RunUntil(() => Focused() is CreditsMenuContext, 120));
            var credits = (CreditsMenu)Focused().Handler;
            string text = Assert.Single(Texts(credits));
            Assert.StartsWith("<size=150%><b>DRASARIO</b></size>\n<size=130%><b>Drasario</b></size>\n<b>Development</b>", text);
            Assert.EndsWith("\n<b>Thank you for playing.</b>", text);
            // They scroll down by themselves from the top, and close a second after reaching the bottom.
            ScrollRect scroll = credits.GetComponent<ScrollRect>();
            Assert.Equal(1f, scroll.verticalNormalizedPosition);
            Assert.True(Engine.RunUntil(() => scroll.verticalNormalizedPosition <= 0f, 4800));
            Assert.True(Engine.RunUntil(() => Focused() is TitleScreenMenuContext, 70));
            Assert.False(credits.Enabled);
            // Shown again, back closes them at once.
            Engine.RunFrames(6);
            Press("enter");
            Assert.True(Engine.RunUntil(() => Focused() is CreditsMenuContext, 120));
            Press("escape");
            Assert.IsType<TitleScreenMenuContext>(Focused());
        }
    }
}
