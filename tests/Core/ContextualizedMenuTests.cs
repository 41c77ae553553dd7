using Drasario.Core.Inputs;
using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// A contextualized menu pushes its own menu context when shown and removes it when hidden.
    /// </summary>
    [Collection("Engine")]
    public class ContextualizedMenuTests
    {
        // Stand for the game's TitleScreenMenu and its context, still left out (LeftOut.props).
        private sealed class TitleContext : MenuContext
        {
            public TitleContext(BaseUIHandler handler, MenuContext ownerContext = null) : base(handler, ownerContext) { }
        }

        private sealed class TitleMenu : IContextualizedMenu<TitleContext>
        {
        }

        [Fact]
        public void ShownMenuHoldsTheTopContextUntilHidden()
        {
            Engine.Reset();
            var ui = new GameObject("UI");
            var manager = ui.AddComponent<MenuContextManager>();
            ui.AddComponent<DrasarioPlayerInputManager>();
            var menuObject = new GameObject("Title");
            menuObject.AddComponent<CanvasGroup>();
            var menu = menuObject.AddComponent<TitleMenu>();
            Engine.RunFrames(1);

            menu.Show();
            Engine.RunFrames(1);
            MenuContext context = manager.GetLastContext();
            Assert.IsType<TitleContext>(context);
            Assert.Same(menu, context.Handler);

            menu.Hide();
            Engine.RunFrames(1);
            Assert.NotSame(context, manager.GetLastContext());
        }
    }
}
