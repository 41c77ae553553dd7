using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// Menu contexts stack up as menus open; back returns to the context under the top one.
    /// </summary>
    [Collection("Engine")]
    public class MenuContextTests
    {
        [Fact]
        public void PushedContextsStackAndBackReturnsToTheOneBelow()
        {
            Engine.Reset();
            var manager = new GameObject("UI").AddComponent<MenuContextManager>();
            var title = new MenuContext(null);
            var options = new MenuContext(null, title);
            MenuContext lastPushed = null;
            manager.ContextPushed += context => lastPushed = context;

            manager.PushContext(title);
            manager.PushContext(options);
            Engine.RunFrames(1);

            Assert.Same(options, lastPushed);
            Assert.Same(options, manager.GetLastContext());

            manager.Back();
            Engine.RunFrames(1);
            Assert.Same(title, manager.GetLastContext());
        }

        [Fact]
        public void SwitchingBranchMovesToTheNextFirstLevelTab()
        {
            Engine.Reset();
            var manager = new GameObject("UI").AddComponent<MenuContextManager>();
            var first = new MenuContext(null);
            var second = new MenuContext(null);
            manager.PushFirstLevelContext(first);
            manager.PushFirstLevelContext(second);

            // From the last tab the switch wraps to the first, then moves on to the second.
            Assert.True(manager.SwitchContextBranch());
            Assert.Same(first, manager.GetLastContext());
            Assert.True(manager.SwitchContextBranch());
            Assert.Same(second, manager.GetLastContext());
        }
    }
}
